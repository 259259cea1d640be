using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// What the commit dialog gathered: the changes, the comment, and the providers' extra parameters.
  /// </summary>
  public interface ICommitParameters : IParametersBag
  {
    [NotNull]
    IEnumerable<VcsChange> PendingChanges { get; }

    string Comment { get; }

    /// <summary>
    /// The changes are to be committed (at once or after the personal build), not only tried.
    /// </summary>
    bool IsCommitPossible { get; }
  }
}
