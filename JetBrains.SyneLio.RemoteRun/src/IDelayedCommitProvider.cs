using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.SyneLio.RemoteRun.Patch;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.ErrorManagement;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// A version control the add-in can run a pre-tested commit with: it lists the pending changes, puts the changes to test
  /// aside (PrepareToDelayedCommit gives a cookie for them), writes them into the personal build's patch, and, when the
  /// build server has answered, commits them (ApplyAndCommit) and lets the cookie go (CleanUp). The product composes the
  /// providers as components implementing this interface.
  /// </summary>
  public interface IDelayedCommitProvider
  {
    [NotNull]
    string PresentableName { get; }

    bool IsEnabled { get; }

    [NotNull]
    IVCSChangelist DefaultChangelist { get; }

    [NotNull]
    IEnumerable<VcsChange> GetPendingChanges([NotNull] IProgressIndicator progress);

    [CanBeNull]
    ICommitEvaluator GetCommitEvaluator();

    void BuildPatch([NotNull] IEnumerable<VcsChange> changes, [NotNull] IPatchBuilder patchBuilder, [NotNull] IProgressIndicator pi);

    /// <summary>
    /// Puts the changes to test aside; the cookie names them until CleanUp.
    /// </summary>
    [NotNull]
    IDelayedCommitCookie PrepareToDelayedCommit([NotNull] IRemoteRunChangesParameters context, [NotNull] IProgressIndicator pi);

    /// <summary>
    /// Reports what would keep the cookie's changes from being committed; what the commit needs is written to the context,
    /// which ApplyAndCommit is then given.
    /// </summary>
    void EvaluateCommit([NotNull] IDelayedCommitCookie cookie, [NotNull] IErrorManager errorManager, [NotNull] IParametersWriteBag context);

    void ApplyAndCommit([NotNull] IDelayedCommitCookie cookie, [NotNull] IProgressIndicator pi, [NotNull] IErrorManager errorManager, [NotNull] IParametersReadBag context);

    void CleanUp([NotNull] IDelayedCommitCookie cookie, [NotNull] IProgressIndicator pi, [NotNull] IErrorManager errorManager);
  }
}
