/*
 * Declares per-change commit tracking keyed by change id: cookie presence, commit mode and error
 * lookup, forced commits, and applying changes with progress reporting.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application.Progress;

namespace JetBrains.SyneLio.Common
{
  public enum CommitModeEnum
  {
    /// <summary>
    /// UNKNOWN is the first member, so default(CommitModeEnum) is UNKNOWN.
    /// </summary>
    UNKNOWN,
    AUTO,
    MANUAL
  }

  public interface IDelayedCommitController
  {
    bool CookieExists([NotNull] string changeId);

    void CommitAnyWay([NotNull] string changeId);

    CommitModeEnum GetCommitMode([NotNull] string changeId);

    string GetCommitError([NotNull] string changeId);

    void ApplyChanges(string changesId, Func<Action<IProgressIndicator>, bool> progress);
  }
}
