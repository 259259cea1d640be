using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.SyneLio.RemoteRun.Patch;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.ErrorManagement;
using JetBrains.Util;

namespace JetBrains.SyneLio.RemoteRun
{
  /// <summary>
  /// A version control the add-in can run a pre-tested commit with: it lists the pending changes, puts the changes to test
  /// aside (PrepareToDelayedCommit gives a cookie for them), writes them into the personal build's patch, and, when the
  /// build server has answered, commits them (ApplyAndCommit), brings them back into the workspace (Apply) or lets the
  /// cookie go (CleanUp). The product composes the providers as components implementing this interface.
  /// </summary>
  public interface IDelayedCommitProvider
  {
    /// <summary>
    /// The provider's id; the cookies it gives carry it as their ProviderId.
    /// </summary>
    [NotNull]
    string Id { get; }

    [NotNull]
    string PresentableName { get; }

    bool IsEnabled { get; }

    [NotNull]
    IVCSChangelist DefaultChangelist { get; }

    [NotNull]
    IEnumerable<FileSystemPath> GetRoots([NotNull] IProgressIndicator progress);

    [NotNull]
    IEnumerable<VcsUri> GetRootUris([NotNull] IProgressIndicator progress);

    [NotNull]
    IEnumerable<VcsChange> GetPendingChanges([NotNull] IProgressIndicator progress);

    /// <summary>
    /// The pending changes with those under the targets read again.
    /// </summary>
    [NotNull]
    IEnumerable<VcsChange> GetPendingChanges([NotNull] IEnumerable<FileSystemPath> targets, [NotNull] IProgressIndicator progress);

    [NotNull]
    IEnumerable<VcsChange> GetShelvedChanges([NotNull] IDelayedCommitCookie cookie);

    /// <summary>
    /// The provider's page of the commit dialog for these changes; null when it has none.
    /// </summary>
    [CanBeNull]
    ICommitCustomUiWithUpdate GetCustomDelayedCommitUI([NotNull] IEnumerable<VcsChange> changes);

    [CanBeNull]
    ICommitEvaluator GetCommitEvaluator();

    void BuildPatch([NotNull] IEnumerable<VcsChange> changes, [NotNull] IPatchBuilder patchBuilder, [NotNull] IProgressIndicator pi);

    /// <summary>
    /// Commits the parameters' changes at once, without a personal build.
    /// </summary>
    void Commit([NotNull] ICommitParameters parameters, [NotNull] IProgressIndicator progress, [NotNull] IErrorManager errorManager);

    /// <summary>
    /// Puts the changes to test aside; the cookie names them until CleanUp.
    /// </summary>
    [NotNull]
    IDelayedCommitCookie PrepareToDelayedCommit([NotNull] IRemoteRunChangesParameters context, [NotNull] IProgressIndicator pi);

    /// <summary>
    /// The files of these changes that were touched again since the cookie's changes were put aside.
    /// </summary>
    [NotNull]
    IEnumerable<FileSystemPath> GetAffectedPaths([NotNull] IDelayedCommitCookie cookie, [NotNull] IEnumerable<VcsChange> changes);

    /// <summary>
    /// Reports what would keep the cookie's changes from being committed; what the commit needs is written to the context,
    /// which ApplyAndCommit is then given.
    /// </summary>
    void EvaluateCommit([NotNull] IDelayedCommitCookie cookie, [NotNull] IErrorManager errorManager, [NotNull] IParametersWriteBag context);

    void ApplyAndCommit([NotNull] IDelayedCommitCookie cookie, [NotNull] IProgressIndicator pi, [NotNull] IErrorManager errorManager, [NotNull] IParametersReadBag context);

    /// <summary>
    /// Brings the cookie's changes back into the workspace without committing them.
    /// </summary>
    void Apply([NotNull] IDelayedCommitCookie cookie, [NotNull] IProgressIndicator pi, [NotNull] IErrorManager errorManager);

    void CleanUp([NotNull] IDelayedCommitCookie cookie, [NotNull] IProgressIndicator pi, [NotNull] IErrorManager errorManager);
  }
}
