/*
 * Connects a delayed-commit workflow to a TFS workspace: it lists mapped roots and pending
 * changes, builds patches, checks in directly, and runs a shelve-based round trip for remote runs.
 * PrepareToDelayedCommit shelves the chosen changes under a time-stamped name and returns a cookie
 * naming that shelveset and the workspace. Later calls cast the cookie, check it, and read the
 * shelveset back by name and owner. EvaluateCommit matches the cookie against the current
 * workspace before ApplyAndCommit stashes overlapping local edits, checks in and restores them.
 * Collected changes share one cache, and each method asks the locator for the workspace anew.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.SyneLio.Common;
using JetBrains.SyneLio.Common.ErrorHandling;
using JetBrains.SyneLio.RemoteRun;
using JetBrains.SyneLio.RemoteRun.DiffViewer;
using JetBrains.SyneLio.RemoteRun.Patch;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.CustomUI.MessageBox;
using JetBrains.SyneLio.Utils.ErrorManagement;
using JetBrains.SyneLio.Utils.IO;
using JetBrains.SyneLio.Utils.Persistence;
using JetBrains.SyneLio.Utils.ProgressIndicator;
using JetBrains.SyneLio.VSTS.Options;
using JetBrains.SyneLio.VSTS.UI;
using JetBrains.Threading;
using JetBrains.UI.Application.Progress;
using JetBrains.UI.Icons;
using JetBrains.Util;
using Microsoft.TeamFoundation.VersionControl.Client;

namespace JetBrains.SyneLio.VSTS
{
  /// <summary>
  /// Registered as a solution component for the add-in configuration, so the constructor's
  /// arguments are supplied by the component container. The lifetime it receives decides whether
  /// the provider reports itself enabled and scopes the status refresh queued on the dispatcher.
  /// </summary>
  [SolutionComponent(ProgramConfigurations.VS_ADDIN)]
  public class TFSDelayedCommitProvider : IDelayedCommitProvider
  {
    /// <summary>
    /// One static changelist object named "TFS" is shared by every instance and returned unchanged
    /// by DefaultChangelist.
    /// </summary>
    private static readonly IVCSChangelist ourDefaultChangelist = new FakeVCSChangelist("TFS");

    /// <summary>
    /// IDE command name run by TryRefreshTFSItemsStatus with an empty argument string after a
    /// delayed commit or an undo, so the IDE shows the new TFS status of the touched items.
    /// </summary>
    private const string FILE_DOT_TFS_REFRESH_STATUS = "File.TfsRefreshStatus";

    private readonly ISolution mySolution;
    private readonly Lifetime myLifetime;
    private readonly ITfsSettings myTFSSettings;
    private readonly IThreading myThreading;
    /// <summary>
    /// Executes IDE commands and hands out the reload and file-watch cookies that wrap every step
    /// below which rewrites workspace files on disk.
    /// </summary>
    private readonly VsIntegrationHelper myVSIntegration;
    private readonly IDiffViewerInfo myDiffViewer;
    private readonly IPersistenceManager myPersistence;
    private readonly UITaskExecutor myTaskExecutor;
    private readonly TCMessageBox myMessageBox;

    /// <summary>
    /// One patch builder is created with the provider and reused by every BuildPatch call.
    /// </summary>
    private readonly TfsPatchBuilder myPatchBuilder = new TfsPatchBuilder();

    /// <summary>
    /// A named mutex created without initial ownership; every process opening the same name shares
    /// it, and ShelveChanges holds it only for the duration of one shelve.
    /// </summary>
    private readonly Mutex myShelveMutex = new System.Threading.Mutex(false, "{7FEA5398-FDE2-4ade-A5D9-849F7499B4C2}");

    /// <summary>
    /// The full GetPendingChanges clears and refills this cache, the targeted overload hands it
    /// fresh changes for one directory's subtree, and both return its contents rather than the
    /// freshly built array.
    /// </summary>
    private readonly VcsChangesCache<TFSChange> myCachedChanges = new VcsChangesCache<TFSChange>();
    /// <summary>
    /// No Workspace is kept in a field; each method asks this locator again, so every call works
    /// against whatever workspace the locator currently finds.
    /// </summary>
    private readonly TfsWorkspaceLocator myWorkspaceLocator;
    private readonly IThemedIconManager myIconsManager;

    /// <summary>
    /// Only stores the injected collaborators; the diff viewer info is built here from the VS
    /// integration helper, so GetNativeDiffViewerInfo always returns this same instance.
    /// </summary>
    public TFSDelayedCommitProvider(ISolution solution, Lifetime lifetime, ITfsSettings tfsSettings,
      TfsWorkspaceLocator workspaceLocator,
      IThreading threading, VsIntegrationHelper vsIntegration,
      IPersistenceManager persistence, UITaskExecutor taskExecutor,
      TCMessageBox messageBox, IThemedIconManager iconsManager)
    {
      this.mySolution = solution;
      this.myLifetime = lifetime;
      this.myTFSSettings = tfsSettings;
      this.myThreading = threading;
      this.myVSIntegration = vsIntegration;
      this.myPersistence = persistence;
      this.myTaskExecutor = taskExecutor;
      this.myMessageBox = messageBox;
      this.myIconsManager = iconsManager;
      
      this.myWorkspaceLocator = workspaceLocator;
      this.myDiffViewer = new TFSDiffViewerInfo(vsIntegration);
    }

    #region IDelayedCommitProvider Members

    /// <summary>
    /// The same id is passed as the first argument of VcsUri.Create in GetRootUris, tying the root
    /// URIs to this provider.
    /// </summary>
    public string Id { get { return "tfs"; } }
    public string PresentableName { get { return "TFS"; } }

    /// <summary>
    /// Both conditions are read on every access, so turning TFS support off in settings or ending
    /// the lifetime takes effect on the next query without any notification.
    /// </summary>
    public bool IsEnabled
    {
      get
      {
        return !this.myLifetime.IsTerminated && this.myTFSSettings.SupportEnabled;
      }
    }

    public IVCSChangelist DefaultChangelist
    {
      get { return ourDefaultChangelist; }
    }

    /// <summary>
    /// Returns the local folder of each working-folder mapping of type Map; cloaked mappings are
    /// left out. VCS errors and cancellation pass through as they are, while any other failure is
    /// logged and wrapped in a user-facing exception naming TFS.
    /// </summary>
    public IEnumerable<FileSystemPath> GetRoots(IProgressIndicator progress)
    {
      try
      {
        // Checked before the workspace is looked up, so a disabled provider never touches TFS and
        // yields an empty array.
        if (!this.IsEnabled) return EmptyArray<FileSystemPath>.Instance;
        Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
        return workspace.Folders
                  .Where(mapping => mapping.Type == WorkingFolderType.Map)
                  .Select(mapping => new FileSystemPath(mapping.LocalItem)).ToArray();
      }
      catch (VcsException)
      {
        throw;
      }
      catch (ProcessCancelledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        // The exception is logged before wrapping, so the full cause is recorded even if the
        // user-facing message is shown without it.
        Logger.LogExceptionSilently(ex);
        throw new VcsUserFriendlyException(
          string.Format("Error during collecting {0} roots.", "TFS"), ex);
      }
    }

    /// <summary>
    /// Builds one URI per mapped server folder, for example a mapping of $/Project/Main gives a URI
    /// from "tfs", the server URL and "$/Project/Main". The result is a hash set, so equal URIs
    /// appear only once; error handling mirrors GetRoots.
    /// </summary>
    public IEnumerable<VcsUri> GetRootUris(IProgressIndicator progress)
    {
      try
      {
        if (!this.IsEnabled) return EmptyArray<VcsUri>.Instance;
        Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
        // The server URL is derived once from the server GUID and shared by all URIs of this call.
        string serverUrl = TFSUtils.GetTFSServerURL(workspace.VersionControlServer.ServerGuid);
        return EnumerableExJet.ToHashSet(workspace.Folders
                  .Where(mapping => mapping.Type == WorkingFolderType.Map)
                  .Select(mapping => VcsUri.Create(Id, serverUrl, mapping.ServerItem)));
      }
      catch (VcsException)
      {
        throw;
      }
      catch (ProcessCancelledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        throw new VcsUserFriendlyException(
          string.Format("Error during collecting {0} roots.", "TFS"), ex);
      }
    }

    /// <summary>
    /// Full refresh: queries every pending change in the workspace, wraps each one as a TFSChange
    /// bound to this provider, the workspace and the server URL, and replaces the whole cache with
    /// them. Disabled providers return an empty array without touching the cache.
    /// </summary>
    public IEnumerable<VcsChange> GetPendingChanges(IProgressIndicator progress)
    {
      if (!IsEnabled)
      {
        return EmptyArray<VcsChange>.Instance;
      }
      PendingChange[] pendingChanges = null;
      TFSChange[] tfsChanges = null;
      try
      {
        // The progress scope has one unit and checks for interruption, so a cancelled operation
        // surfaces as ProcessCancelledException, which the catch below rethrows unchanged.
        using (progress.StartWithCheckForInterrupt(1, "Collecting TFS changes"))
        {
          Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
          pendingChanges = workspace.GetPendingChanges();

          // ReSharper disable ImplicitlyCapturedClosure
          string serverUrl = TFSUtils.GetTFSServerURL(workspace.VersionControlServer.ServerGuid);
          tfsChanges = pendingChanges.Select(
            pendingChange => new TFSChange(this, workspace, pendingChange, serverUrl)).ToArray();
          // ReSharper restore ImplicitlyCapturedClosure

          this.myCachedChanges.Clear();
          this.myCachedChanges.AddChanges(tfsChanges);

          return this.myCachedChanges.GetChanges();
        }
      }
      catch (VcsException)
      {
        throw;
      }
      catch (ProcessCancelledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        throw new VcsUserFriendlyException(
          string.Format("Error during collecting {0} changes.", "TFS"), ex);
      }
    }

    /// <summary>
    /// Targeted refresh for the given files or directories: only one directory subtree is queried
    /// again, and a failure of that query is logged rather than thrown, so the caller still
    /// receives the cached changes from earlier calls.
    /// </summary>
    public IEnumerable<VcsChange> GetPendingChanges(IEnumerable<FileSystemPath> targets, IProgressIndicator progress)
    {
      if (!IsEnabled)
      {
        return EmptyArray<VcsChange>.Instance;
      }

      try
      {
        using (progress.StartWithCheckForInterrupt(1, "Collecting TFS changes"))
        {
          Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
          VersionControlServer vcsServer = workspace.VersionControlServer;
          // Limits the refresh to one directory, either the single versioned directory or the
          // common root of several; when it is empty, only the cache is returned.
          FileSystemPath directoryToUpdate = GetDirectoryToUpdate(targets, vcsServer);
          if (!directoryToUpdate.IsEmpty)
          {
            try
            {
              // Full recursion covers everything under the chosen directory; for example targets
              // C:\ws\a\x.cs and C:\ws\a\b\y.cs resolve to directories C:\ws\a and C:\ws\a\b,
              // whose common root C:\ws\a is queried.
              PendingChange[] pendingChanges = workspace.GetPendingChanges(directoryToUpdate.FullPath, RecursionType.Full);
              this.myCachedChanges.UpdateSubtree(directoryToUpdate, ConstructChanges(workspace, pendingChanges));
            }
            catch (Exception ex)
            {
              // Only the message is logged, at normal level, and no error reaches the caller from
              // here.
              Logger.LogMessage(LoggingLevel.NORMAL, "[TFS] " + ex.Message);
            }
          }

          return this.myCachedChanges.GetChanges();
        }
      }
      catch (VcsException)
      {
        throw;
      }
      catch (ProcessCancelledException)
      {
        throw;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        throw new VcsUserFriendlyException(
          string.Format("Error during collecting {0} changes.", "TFS"), ex);
      }
    }

    /// <summary>
    /// Reads the shelveset named in the cookie for the cookie's owner and wraps each shelved change
    /// as a TFSChange against the current workspace. A shelveset that is missing or matched several
    /// times raises a VcsException from the helper.
    /// </summary>
    public IEnumerable<VcsChange> GetShelvedChanges(IDelayedCommitCookie cookie)
    {
      // A direct cast, so a cookie produced by another provider fails here with
      // InvalidCastException before any TFS call.
      TFSDelayedCommitCookie tfsCookie = (TFSDelayedCommitCookie) cookie;
      TFSUtils.AssertCookieState(tfsCookie);

      Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
      PendingChange[] dcShelvedChanges = GetPendingChangesFromSingleShelveset(workspace, tfsCookie.ShelvesetName,
                                                                              tfsCookie.WorkspaceOwnerName);

      return ConstructChanges(workspace, dcShelvedChanges).Cast<VcsChange>().ToArray();
    }

    /// <summary>
    /// Builds the TFS commit page from the distinct file paths of the TFS changes in the list;
    /// entries of other providers are ignored.
    /// </summary>
    public ICommitCustomUiWithUpdate GetCustomDelayedCommitUI(IEnumerable<VcsChange> changes)
    {
      var affectedFiles = EnumerableExJet.ToHashSet(changes.OfType<TFSChange>().Select(change => change.FilePath));
      if (affectedFiles.IsEmpty())
      {
        Logger.LogMessage(LoggingLevel.NORMAL, "[TFS] No TFS changes -> no TFS UI");
        // Null means no TFS page; callers receive it whenever the list holds no TFSChange.
        return null;
      }
      
      return new TFSCommitPageUI(myPersistence, myThreading, myTaskExecutor, 
        myWorkspaceLocator.GetWorkspaceSafe(),
        affectedFiles, this.myMessageBox, myIconsManager);
    }

    /// <summary>
    /// No commit evaluator is offered; every call returns null.
    /// </summary>
    public ICommitEvaluator GetCommitEvaluator()
    {
      return null;
    }

    /// <summary>
    /// Hands only the TFSChange entries, together with the current workspace, to the shared patch
    /// builder. A missing file is turned into a user-facing error hinting at a damaged workspace;
    /// any other exception propagates unchanged.
    /// </summary>
    public void BuildPatch(IEnumerable<VcsChange> changes, IPatchBuilder patchBuilder, IProgressIndicator pi)
    {
      using (pi.StartWithCheckForInterrupt(1, "Building patch for TFS"))
      {
        try
        {
          this.myPatchBuilder.BuildPatch(changes.OfType<TFSChange>(), patchBuilder, myWorkspaceLocator.GetWorkspaceSafe());
        }
        catch (FileNotFoundException e)
        {
          Logger.LogExceptionSilently(e);
          throw new VcsUserFriendlyException("Failed to build patch for TFS. Please make sure TFS workspace is not corrupted.", e);
        }
      }
    }

    /// <summary>
    /// Direct check-in without shelving. The comment, check-in note, work-item info and policy
    /// override come from the parameters' extra values and are passed to CheckIn as they are. An
    /// empty change list returns before any progress starts; otherwise ten units are split four for
    /// the workspace lookup and six for the check-in.
    /// </summary>
    public void Commit(ICommitParameters parameters, IProgressIndicator progress, IErrorManager errorManager)
    {
      PendingChange[] changes = parameters.PendingChanges.ToPendingChanges();
      if (changes.IsEmpty())
      {
        return;
      }

      string comment = parameters.Comment;
      CheckinNote checkinNote = parameters.GetExtraParameter<CheckinNote>();
      WorkItemCheckinInfo[] workItemCheckinInfo = parameters.GetExtraParameter<WorkItemCheckinInfo[]>();
      PolicyOverrideInfo policyOverrideInfo = parameters.GetExtraParameter<PolicyOverrideInfo>();

      using (progress.StartWithCheckForInterrupt(10, "Commiting TFS changes"))
      {
        // Workspace lookup and check-in run inside errorManager.Catch, so their failures are
        // handed to the error manager instead of being thrown past it here.
        errorManager.Catch(() =>
          {
            progress.SetCurrentItemText("Locating active TFS workspace");
            Workspace workspace = this.myWorkspaceLocator.GetWorkspaceSafe();
            progress.Advance(4);

            progress.SetCurrentItemText("Performing TFS checkin");
            workspace.CheckIn(changes, comment, checkinNote, workItemCheckinInfo, policyOverrideInfo);
            progress.Advance(6);
          });
      }
    }

    /// <summary>
    /// Shelves the selected changes and returns the cookie every later delayed-commit call depends
    /// on. The cookie records the shelveset name and the workspace's name, owner and computer,
    /// which EvaluateCommit later compares with the current workspace.
    /// </summary>
    public IDelayedCommitCookie PrepareToDelayedCommit(IRemoteRunChangesParameters context, IProgressIndicator pi)
    {
      using (pi.StartWithCheckForInterrupt(11, "Preparing for delayed commit into TFS"))
      {
        PendingChange[] changes = context.PendingChanges.ToPendingChanges();
        string comment = context.Comment;
        CheckinNote checkinNote = context.GetExtraParameter<CheckinNote>();
        WorkItemCheckinInfo[] workItemCheckinInfo = context.GetExtraParameter<WorkItemCheckinInfo[]>();
        PolicyOverrideInfo policyOverrideInfo = context.GetExtraParameter<PolicyOverrideInfo>();

        pi.SetCurrentItemText("Locating active TFS workspace");
        Workspace workspace = this.myWorkspaceLocator.GetWorkspaceSafe();
        pi.Advance(4);

        pi.SetCurrentItemText("Shelving pending changes");
        // The name is the prefix followed by the current date and time, passed through
        // TFSUtils.GetValidShelvesetName.
        var shelveset = this.GetUniqueShelvesetName(@"TC: Delayed commit added on ");
        this.ShelveChanges(shelveset, workspace, changes, comment, checkinNote, workItemCheckinInfo,
                                      policyOverrideInfo);
        pi.Advance(6);

        return new TFSDelayedCommitCookie
                 {
                   ShelvesetName = shelveset,
                   WorkspaceName = workspace.Name,
                   WorkspaceOwnerName = workspace.OwnerName,
                   WorkspaceComputerName = workspace.Computer
                 };
      }
    }

    /// <summary>
    /// Returns the local paths of the given changes that share a server path with the shelveset but
    /// differ from the shelved version. Here the given changes, not the whole workspace, are
    /// compared with the shelveset; no TFS changes or no overlap both give an empty array.
    /// </summary>
    public IEnumerable<FileSystemPath> GetAffectedPaths(IDelayedCommitCookie cookie, IEnumerable<VcsChange> changes)
    {
      TFSDelayedCommitCookie tfsCookie = (TFSDelayedCommitCookie) cookie;
      TFSUtils.AssertCookieState(tfsCookie);

      var changelist = changes.OfType<TFSChange>().Select(change => change.Change).ToArray();
      if (changelist.IsEmpty())
      {
        return EmptyArray<FileSystemPath>.Instance;
      }
      var workspace = myWorkspaceLocator.GetWorkspaceSafe();

      PendingChange[] dcShelvedChanges = GetPendingChangesFromSingleShelveset(workspace, tfsCookie.ShelvesetName,
                                                                              tfsCookie.WorkspaceOwnerName);
      PendingChange[] intersectedChanges = CalculateIntersectedTouchedLocalChanges(dcShelvedChanges, changelist, workspace);

      if (!intersectedChanges.IsEmpty())
      {
        // Each overlapping change is turned into its local file path through TFSUtils.GetFilePath
        // against the current workspace.
        return intersectedChanges.Select(pendingChange => TFSUtils.GetFilePath(workspace, pendingChange)).ToArray();
      }

      return EmptyArray<FileSystemPath>.Instance;
    }

    /// <summary>
    /// Interface entry point: after the cookie check, it runs the full evaluation with a null
    /// progress indicator, so the evaluation reports no progress.
    /// </summary>
    public void EvaluateCommit(IDelayedCommitCookie cookie, IErrorManager errorManager, IParametersWriteBag context)
    {
      TFSDelayedCommitCookie tfsCookie = (TFSDelayedCommitCookie) cookie;
      TFSUtils.AssertCookieState(tfsCookie);

      EvaluateCommit(tfsCookie, NullProgressIndicator.Instance, errorManager, context);
    }

    /// <summary>
    /// Twelve progress units: one for the workspace lookup, one for saving documents, and ten
    /// handed as a sub-progress to the workspace-level ApplyAndCommit. The policy override read
    /// from the context is the one EvaluateCommit may have stored.
    /// </summary>
    public void ApplyAndCommit(IDelayedCommitCookie cookie, IProgressIndicator pi, IErrorManager errorManager, IParametersReadBag context)
    {
      TFSDelayedCommitCookie tfsCookie = (TFSDelayedCommitCookie) cookie;
      TFSUtils.AssertCookieState(tfsCookie);

      using (pi.StartWithCheckForInterrupt(12, "Performing delayed commit to TFS"))
      {
        try
        {
          pi.SetCurrentItemText("Locating current TFS workspace");
          var workspace = this.myWorkspaceLocator.GetWorkspaceSafe();
          pi.Advance(1);

          pi.SetCurrentItemText("Saving all VS documents");
          // Documents are saved before unshelving so unsaved editor content is on disk and is not
          // overwritten unseen.
          this.mySolution.TrySaveAllDocuments(this.myThreading);
          pi.Advance(1);

          pi.SetCurrentItemText("Commiting into TFS");
          // The refresh in the finally block runs even when the commit throws, so item status in
          // the IDE is brought up to date either way.
          this.ApplyAndCommit(workspace, tfsCookie.ShelvesetName, errorManager, pi.SubProgress(10), context.GetExtraParameter<PolicyOverrideInfo>());
        }
        finally
        {
          this.TryRefreshTFSItemsStatus();
        }
      }
    }

    /// <summary>
    /// Puts the shelved changes back into the workspace: any local change on a shelved server path
    /// is undone and the whole shelveset is unshelved. Unlike ApplyAndCommit, nothing is stashed,
    /// so such local edits are discarded.
    /// </summary>
    public void Apply(IDelayedCommitCookie cookie, IProgressIndicator pi, IErrorManager errorManager)
    {
      TFSDelayedCommitCookie tfsCookie = (TFSDelayedCommitCookie) cookie;
      TFSUtils.AssertCookieState(tfsCookie);

      Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
      using (pi.StartWithCheckForInterrupt(5, "Applying TFS changes"))
      {
        pi.SetCurrentItemText("Query shelved changes");
        PendingChange[] dcShelvedChanges = GetPendingChangesFromSingleShelveset(workspace, tfsCookie.ShelvesetName,
                                                                                tfsCookie.WorkspaceOwnerName);
        pi.Advance(1);

        pi.SetCurrentItemText("Collecting local changes");
        // Every pending change of the workspace is collected, not just those under the shelved
        // paths.
        PendingChange[] pendingChanges = workspace.GetPendingChanges();
        pi.Advance(1);

        // Affected files are scheduled for reload while the undo and unshelve rewrite them on
        // disk.
        using (myVSIntegration.GetScheduleReloadCookie(GetLocalItems(dcShelvedChanges)))
        {
          pi.SetCurrentItemText("Reverting affected local changes");
          // Items are matched by server path only, so a local change to any path in the shelveset
          // is undone, whatever its kind, before unshelving.
          PendingChange[] affectedPendingChanges = dcShelvedChanges.Intersect(pendingChanges, new PendingChangesComparer()).ToArray();
          if (!affectedPendingChanges.IsEmpty())
          {
            // Undo runs only when something overlaps, so an empty list never reaches the
            // workspace.
            workspace.Undo(affectedPendingChanges);
          }
          pi.Advance(1);

          pi.SetCurrentItemText("Unshelving delayed commit changes");
          try
          {
            // A failed unshelve is reported but not thrown, so the caller continues with the rest
            // of the round trip.
            workspace.Unshelve(tfsCookie.ShelvesetName, tfsCookie.WorkspaceOwnerName);
          }
          catch (UnshelveException e)
          {
            Logger.LogExceptionSilently(e);
            // The message combines a fixed prefix with the TFS exception text.
            errorManager.ReportError("Failed to unshelve pre-tested commit changes from TFS. " + e.Message);
          }
          pi.Advance(1);
        }
      }
    }

    /// <summary>
    /// Only marks the cookie as cleaned; the delayed-commit shelveset is deleted elsewhere, by
    /// ApplyAndCommit after a successful check-in.
    /// </summary>
    public void CleanUp(IDelayedCommitCookie cookie, IProgressIndicator pi, IErrorManager errorManager)
    {
      ((TFSDelayedCommitCookie) cookie).IsCleaned = true;
    }

    #endregion

    /// <summary>
    /// A named system-wide mutex keeps shelving from different add-in instances apart; it is always
    /// released in the finally block, even when Shelve throws.
    /// </summary>
    private void ShelveChanges(string shelvesetName, Workspace workspace, PendingChange[] changes, 
      string comment, CheckinNote checkinNote,
      WorkItemCheckinInfo[] workItemCheckinInfo, PolicyOverrideInfo policyOverrideInfo)
    {
      // WaitOne has no timeout, so this blocks until any other holder of the named mutex releases
      // it.
      this.myShelveMutex.WaitOne();
      try
      {
        // The shelveset carries the comment, check-in note and work items, so EvaluateCommit and
        // ApplyAndCommit can later read them from the shelveset alone.
        var shelveset = new Shelveset(workspace.VersionControlServer, shelvesetName, workspace.OwnerName)
          {
            CheckinNote = checkinNote,
            WorkItemInfo = workItemCheckinInfo,
            Comment = comment
          };
        // Only the override comment is shelved; the list of policy failures is rebuilt from a
        // fresh evaluation when the override is needed.
        if (policyOverrideInfo != null)
        {
          shelveset.PolicyOverrideComment = policyOverrideInfo.Comment;
        }

        // ShelvingOptions.None leaves the changes pending in the workspace after shelving and does
        // not replace an existing shelveset of the same name.
        workspace.Shelve(shelveset, changes, ShelvingOptions.None);
      }
      finally
      {
        this.myShelveMutex.ReleaseMutex();
      }
    }

    /// <summary>
    /// The cookie must name the same workspace, owner and computer as the current workspace; on the
    /// first mismatch, one error is reported and evaluation stops.
    /// </summary>
    public void EvaluateCommit(TFSDelayedCommitCookie tfsCookie, IProgressIndicator progress, IErrorManager errorManager, IParametersWriteBag context)
    {
      // Seven units: one for the shelveset query, one for the shelved-changes query and five for
      // the check-in evaluation.
      using (progress.StartWithCheckForInterrupt(7, "Evaluating TFS delayed commit"))
      {
        Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
        string workspaceName = tfsCookie.WorkspaceName;
        string workspaceOwnerName = tfsCookie.WorkspaceOwnerName;
        string workspaceComputerName = tfsCookie.WorkspaceComputerName;
        string shelvesetName = tfsCookie.ShelvesetName;

        // C# string comparison is ordinal and case-sensitive, so a name differing only in letter
        // case counts as a mismatch and stops evaluation.
        if (workspaceName != workspace.Name)
        {
          errorManager.ReportError(
            "Failed to commit into TFS, since current TFS workspace name '{0}' is not equals to target workspace name '{1}'",
            workspace.Name, workspaceName);
          return;
        }
        if (workspaceOwnerName != workspace.OwnerName)
        {
          errorManager.ReportError(
            "Failed to commit into TFS, since current TFS workspace owner name '{0}' is not equals to target workspace owner name '{1}'",
            workspace.OwnerName, workspaceOwnerName);
          return;
        }
        if (workspaceComputerName != workspace.Computer)
        {
          errorManager.ReportError(
            "Failed to commit into TFS, since current TFS workspace computer name '{0}' is not equals to target workspace computer name '{1}'",
            workspace.Computer, workspaceComputerName);
          return;
        }

        VersionControlServer vcs = workspace.VersionControlServer;

        progress.SetCurrentItemText("Query TFS shelvesetes");
        // The query is filtered by the shelveset name and the owner recorded in the cookie.
        Shelveset[] shelvesets = vcs.QueryShelvesets(shelvesetName, workspaceOwnerName);
        progress.Advance(1);
        if (shelvesets == null || shelvesets.IsEmpty())
        {
          errorManager.ReportError(
            string.Format(
              "Failed to commit since shelveset ('{0}') with TFS delayed commit changes couldn't be found",
              shelvesetName));
          return;
        }

        // Single throws when several shelvesets match the name and owner; an empty result has
        // already returned with an error.
        Shelveset commitShelve = shelvesets.Single();

        progress.SetCurrentItemText("Query shelved TFS delayed commit changes");
        // Single expects exactly one pending set for the shelveset; its changes are what the
        // evaluation and check-in act upon.
        PendingChange[] dcShelvedChanges = vcs.QueryShelvedChanges(commitShelve).Single().PendingChanges;
        progress.Advance(1);

        progress.SetCurrentItemText("Evaluating checkin with TFS delayed commit changes");
        // The shelved changes are passed both as all changes and as the changes to check in, so
        // exactly the shelveset is evaluated; CheckinEvaluationOptions.All covers conflicts,
        // check-in notes and policies.
        CheckinEvaluationResult checkinEvaluationResult = workspace.EvaluateCheckin(
          CheckinEvaluationOptions.All,
          dcShelvedChanges, dcShelvedChanges, commitShelve.Comment, commitShelve.CheckinNote, commitShelve.WorkItemInfo);
        progress.Advance(5);

        // Conflicts and note failures are reported one by one without returning, so policy
        // failures below are still examined after them.
        foreach (CheckinConflict conflict in checkinEvaluationResult.Conflicts)
        {
          errorManager.ReportError(conflict.Message);
        }
        foreach (CheckinNoteFailure checkinNoteFailure in checkinEvaluationResult.NoteFailures)
        {
          errorManager.ReportError(checkinNoteFailure.Message);
        }
        PolicyFailure[] policyFailures = checkinEvaluationResult.PolicyFailures;
        if (policyFailures == null || policyFailures.IsEmpty())
        {
          // all fine
          return;
        }

        // Policy failures are accepted only when the shelveset carries an override comment; the
        // override is then handed on through the context for the later check-in. Otherwise each
        // failure becomes an error.
        if (!commitShelve.PolicyOverrideComment.IsEmpty())
        {
          // The override pairs the shelveset's comment with the failures of this evaluation; the
          // interface ApplyAndCommit later reads a PolicyOverrideInfo extra parameter from its
          // context and passes it to the check-in.
          context.SetExtraParameter(new PolicyOverrideInfo(commitShelve.PolicyOverrideComment, 
            checkinEvaluationResult.PolicyFailures));
        }
        else
        {
          foreach (PolicyFailure policyFailure in policyFailures)
          {
            errorManager.ReportError(policyFailure.Message);
          }
        }
      }
    }

    /// <summary>
    /// Round trip on the given workspace: shelved items with no pending change are unshelved again,
    /// local edits overlapping the shelveset are stashed in a temporary shelveset, the overlapping
    /// shelved items are unshelved, and the pending changes matching the shelveset are checked in.
    /// On success the delayed-commit shelveset is deleted; on failure it is kept and named in the
    /// error. A stash, when made, is then unshelved back and its restored edits resolved as the
    /// user's own.
    /// </summary>
    public void ApplyAndCommit(Workspace workspace, string dcShelvesetName, IErrorManager errorManager, IProgressIndicator pi, PolicyOverrideInfo policyOverrideInfo)
    {
      VersionControlServer vcs = workspace.VersionControlServer;
      string workspaceOwnerName = workspace.OwnerName;
      string workspaceName = workspace.Name;

      // Starts true and is set false by either check-in catch; it chooses between deleting the
      // delayed-commit shelveset and undoing checked-in paths before the stash is restored.
      bool successfulCheckedIn = true;

      using (pi.StartWithCheckForInterrupt(10, "Performing delayed commit to TFS"))
      {
        pi.SetCurrentItemText("Query shelved TFS delayed commit changes");
        PendingChange[] dcShelvedChanges = GetPendingChangesFromSingleShelveset(workspace, dcShelvesetName,
                                                                                workspaceOwnerName);
        pi.Advance(1);
        pi.SetCurrentItemText("Collecting pending TFS changes");
        PendingChange[] pendingChanges = workspace.GetPendingChanges();
        pi.Advance(1);
        pi.SetCurrentItemText("Calculating intersected touched TFS changes");
        PendingChange[] intersectedTouchedChanges = CalculateIntersectedTouchedLocalChanges(dcShelvedChanges, pendingChanges, workspace);
        pi.Advance(1);

        // Local paths of overlapping edits feed the reload and watch sets; their server paths,
        // below, pick which shelved changes get unshelved again.
        HashSet<string> intersectedChangesLocalItems = GetLocalItems(intersectedTouchedChanges);
        HashSet<string> intersectedChangesServerItems = GetServerItems(intersectedTouchedChanges);

        var disappearedItems = new List<string>();
        {
          // Built from both target and source server paths of every current pending change, so a
          // renamed item counts as pending under either name.
          HashSet<string> itemsPendingNow = GetServerItems(pendingChanges);
          // A shelved item counts as disappeared when neither its target nor its source server
          // path has a pending change now, for example after a local undo removed it; these are
          // unshelved again by exact path before anything else.
          disappearedItems.AddRange(dcShelvedChanges.Where(change =>
                                                             ((change.ServerItem == null || !itemsPendingNow.Contains(change.ServerItem)) &&
                                                              (change.SourceServerItem == null || !itemsPendingNow.Contains(change.SourceServerItem)))).Select(change => change.ServerItem ?? change.SourceServerItem));
        }

        // Disappeared items join the reload and watch sets so that editors holding those files
        // reload once unshelving rewrites them on disk.
        intersectedChangesLocalItems.AddRange(disappearedItems.Select(workspace.GetLocalItemForServerItem));

        // File reloads are scheduled and file watching is suspended for these paths while TFS
        // rewrites them; the using blocks release both cookies on every exit, including the early
        // return and exceptions.
        using (
          myVSIntegration.GetScheduleReloadCookie(intersectedChangesLocalItems))
        {
          using (
            myVSIntegration.GetSuspendWatchFilesCookie(
              intersectedChangesLocalItems))
          {
            pi.SetCurrentItemText("Unshelving reverted delayed commit changes");
            if (!disappearedItems.IsEmpty())
            {
              try
              {
                // RecursionType.None restricts each spec to its exact server path. A failure
                // returns before anything is stashed or checked in, so the delayed-commit
                // shelveset stays in place.
                workspace.Unshelve(dcShelvesetName, workspaceOwnerName, ItemSpec.FromStrings(disappearedItems.ToArray(), RecursionType.None));
              }
              catch (UnshelveException ex)
              {
                Logger.LogMessage("Disappeared count {0}", disappearedItems.Count);
                Logger.LogExceptionSilently(ex);
                errorManager.ReportError(
                  "Failed to unshelve pre-tested commit changes from TFS. " + ex.Message);
                return;
              }
            }
            pi.Advance(1);

            pi.SetCurrentItemText("Temporary shelving pending TFS changes");
            string rollbackShelveset = null;
            // Local edits that overlap the shelveset but differ from it are stashed under a
            // temporary name before unshelving, because unshelving over them would lose them; the
            // stash is restored after check-in.
            if (!intersectedTouchedChanges.IsEmpty())
            {
              // stash pending changes:
              rollbackShelveset = this.GetUniqueShelvesetName(@"TC:TmpRollBack on ");
              var rollbackShelve = new Shelveset(vcs, rollbackShelveset, workspaceOwnerName);
              // ShelvingOptions.Replace overwrites any shelveset already bearing this name, such
              // as one made earlier within the same time-string resolution, and the overlapping
              // edits stay pending locally.
              workspace.Shelve(rollbackShelve, intersectedTouchedChanges, ShelvingOptions.Replace);
            }
            pi.Advance(1);

            pi.SetCurrentItemText("Unshelving ordinary delayed commit changes");
            Shelveset ordinaryShelveset;
            // With overlapping local edits, only the shelved changes touching those server paths
            // are unshelved; without any, the shelveset is only queried, since its changes are
            // expected to be pending already.
            if (!intersectedTouchedChanges.IsEmpty())
            {
              // A shelved change is selected when its target or its source server path was touched
              // locally, so a shelved rename matches a local edit on either its new or its old
              // name.
              var itemSpecs = new List<ItemSpec>();
              foreach (
                PendingChange pendingChange in GetPendingChangesFromSingleShelveset(workspace, dcShelvesetName, workspaceOwnerName))
              {
                if (pendingChange.ServerItem != null &&
                    intersectedChangesServerItems.Contains(pendingChange.ServerItem))
                {
                  itemSpecs.Add(new ItemSpec(pendingChange));
                }
                else if (pendingChange.SourceServerItem != null &&
                         intersectedChangesServerItems.Contains(
                           pendingChange.SourceServerItem))
                {
                  itemSpecs.Add(new ItemSpec(pendingChange));
                }
              }

              // unshelve ordinary changes
              ordinaryShelveset = workspace.Unshelve(dcShelvesetName, workspaceOwnerName, itemSpecs.ToArray());
            }
            else
            {
              // Single throws when no shelveset, or more than one, matches the name and owner.
              ordinaryShelveset = vcs.QueryShelvesets(dcShelvesetName, workspaceOwnerName).Single();
            }
            pi.Advance(1);

            pi.SetCurrentItemText("Query TFS changes to check-in");
            // Checks in exactly the pending changes of this workspace that match the shelved
            // items, so unrelated local changes stay out of the check-in.
            var pendingSet = workspace.QueryPendingSets(
              ItemSpec.FromPendingChanges(GetPendingChangesFromSingleShelveset(workspace, dcShelvesetName, workspaceOwnerName)), 
              workspaceName, workspaceOwnerName, false
              ).Single().PendingChanges;

            pi.Advance(1);

            // checkin pending changes for delayed commit
            try
            {
              pi.SetCurrentItemText("Performing TFS check-in");
              // The check-in reuses the shelveset's comment, note and work items, with the policy
              // override the caller passed in, which may be null.
              workspace.CheckIn(pendingSet, 
                ordinaryShelveset.Comment, ordinaryShelveset.CheckinNote, ordinaryShelveset.WorkItemInfo, policyOverrideInfo);
              pi.Advance(1);
            }
            catch (CheckinException ex)
            {
              // Check-in conflicts are listed line by line in one error naming the kept shelveset;
              // the failure is not rethrown, so cleanup and stash restore still run.
              Logger.LogExceptionSilently(ex);
              var sb = new StringBuilder();
              sb.AppendLine("Impossible to commit your TFS changes because of conflict(s):");
              foreach (CheckinConflict checkinConflict in ex.Conflicts)
              {
                sb.AppendLine(checkinConflict.Message);
              }
              sb.AppendLine();
              sb.AppendLine(@"You can find your changes on the shelve named """ + dcShelvesetName + @"""");
              errorManager.ReportError(sb.ToString());
              successfulCheckedIn = false;
            }
            catch (Exception ex)
            {
              // Any other exception is reported the same way with its message; execution continues
              // into cleanup.
              Logger.LogExceptionSilently(ex);
              errorManager.ReportError(
                "Delayed commit was unable to commit your changes because of internal error in Microsoft Team Foundation Server:\n" +
                ex.Message + "\nYou can find your changes on the shelve named \"" + dcShelvesetName +
                "\"");
              successfulCheckedIn = false;
            }

            // cleanup
            pi.SetCurrentItemText("Cleaning after delayed commit");
            // The shelveset is deleted only after a successful check-in; on failure it stays so
            // the error message can point the user to it.
            if (successfulCheckedIn)
            {
              // delete DC shelveset after successful checkin
              vcs.DeleteShelveset(ordinaryShelveset);
            }
            else if (!rollbackShelveset.IsEmpty())
            {
              // unshelve stashed changes
              var localPendingSet = workspace.QueryShelvedChanges(
                rollbackShelveset, workspaceOwnerName, ItemSpec.FromPendingChanges(pendingSet)
                ).Single().PendingChanges;

              // After a failed check-in, the stashed items that were part of the check-in set are
              // looked up among the workspace's pending changes and undone, which frees those
              // paths for the stash to be unshelved onto them.
              var pendingSets = workspace.QueryPendingSets(
                ItemSpec.FromPendingChanges(localPendingSet),
                workspaceName, workspaceOwnerName, false
                );
              // Undo runs only when exactly one pending set comes back; zero or several sets skip
              // it.
              if (pendingSets != null && pendingSets.CountIs(1))
              {
                workspace.Undo(pendingSets.Single().PendingChanges);
              }
            }
            pi.Advance(1);

            // A null or empty name means nothing was stashed, so there is no local state to
            // restore.
            if (rollbackShelveset.IsEmpty())
            {
              // we hasn't shelved any changes now with name rollbackShelveset
              return;
            }

            // Restoring undone/unshelved changes after delayed commit

            // restore stashed changes
            var steps = 4;

            // One unit of the outer progress is split into four steps: querying the stash,
            // unshelving it, resolving conflicts and deleting it.
            var progressIndicator = pi.SubProgress(1);
            using (progressIndicator.StartWithCheckForInterrupt(steps, "Restoring TFS workspace state"))
            {

              progressIndicator.SetCurrentItemText("Query temporary shelved changes");
              // Null item specs query the whole temporary shelveset for its owner.
              PendingChange[] tmpShelvedLocalChanges = workspace.QueryShelvedChanges(
              rollbackShelveset, workspaceOwnerName, null, false).Single().PendingChanges;
              progressIndicator.Advance(1);

              var itemSpecs2unshelve = new List<ItemSpec>();
              var pendingChanges2UnshelveManually = new List<PendingChange>();
              foreach (var localPendingChange in tmpShelvedLocalChanges)
              {
                // Adds are restored by pending an edit and downloading the shelved file, while
                // every other kind of change goes back through a normal unshelve of its item.
                if (localPendingChange.IsAdd)
                {
                  pendingChanges2UnshelveManually.Add(localPendingChange);
                }
                else
                {
                  itemSpecs2unshelve.Add(new ItemSpec(localPendingChange));
                }
              }

              progressIndicator.SetCurrentItemText("Unshelving temporary shelved local changes");
              // Adds go through the manual path first, then the remaining changes are unshelved by
              // item spec; an empty spec list skips the unshelve call.
              PerformManualUnshelve(workspace, pendingChanges2UnshelveManually);

              if (!itemSpecs2unshelve.IsEmpty())
              {
                workspace.Unshelve(rollbackShelveset, workspaceOwnerName, itemSpecs2unshelve.ToArray());
              }
              progressIndicator.Advance(1);

              progressIndicator.SetCurrentItemText("Resolve TFS conflicts");
              if (!itemSpecs2unshelve.IsEmpty())
              {

                // Pending changes for the restored items are queried again, so the conflict
                // evaluation below sees their current workspace state rather than the shelved
                // copies.
                tmpShelvedLocalChanges = workspace.QueryPendingSets(
                  ItemSpec.FromPendingChanges(tmpShelvedLocalChanges),
                  workspaceName, workspaceOwnerName, false
                  ).Single().PendingChanges;

                // Only after a successful check-in can the restored edits conflict with the new
                // server version; each such conflict is resolved as AcceptYours so the local
                // content is kept. On failure the changes stay as they are.
                if (successfulCheckedIn)
                {
                  // calculate conflicts just to pub "resolve" value to changes
                  // if there was failures, keep changes unchanged!
                  CheckinEvaluationResult evaluationResult = workspace.EvaluateCheckin(
                    CheckinEvaluationOptions.Conflicts,
                    tmpShelvedLocalChanges, tmpShelvedLocalChanges,
                    "Conflicts evaluation", null, null
                    );
                  // The evaluation only names conflicting server paths; QueryConflicts turns them
                  // into workspace conflict records, without recursion, so that each can be
                  // resolved.
                  foreach (Conflict conflict in workspace.QueryConflicts(evaluationResult.Conflicts.Select(conflict => conflict.ServerItem).ToArray(), false))
                  {
                    conflict.Resolution = Resolution.AcceptYours;
                    workspace.ResolveConflict(conflict);
                  }
                }
              }
              progressIndicator.Advance(1);

              // delete temp shelveset anyway:
              progressIndicator.SetCurrentItemText("Cleaning temporary shelveset");
              // The temporary shelveset is deleted whether or not check-in succeeded, once its
              // changes are back in the workspace.
              vcs.DeleteShelveset(rollbackShelveset, workspaceOwnerName);
              progressIndicator.Advance(1);
            }
          }
        }
      }
    }

    /// <summary>
    /// Returns null when no local change overlaps the shelveset; otherwise returns the name of the
    /// new temporary shelveset holding the overlapping changes.
    /// </summary>
    [CanBeNull]
    public string ShelveLatest(TFSDelayedCommitCookie tfsCookie, IProgressIndicator progress)
    {
      // The owner here is the current workspace's owner, not the one stored in the cookie.
      string rollbackShelveset;
      using (progress.StartWithCheckForInterrupt(4, "Shelving current TFS workspace state"))
      {
        Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
        string dcShelvedChangesetName = tfsCookie.ShelvesetName;
        string workspaceOwnerName = workspace.OwnerName;

        progress.SetCurrentItemText("Query shelved TFS delayed commit changes");
        PendingChange[] dcShelvedChanges = GetPendingChangesFromSingleShelveset(workspace, dcShelvedChangesetName,
                                                                                workspaceOwnerName);
        progress.Advance(1);
        progress.SetCurrentItemText("Collecting pending TFS changes");
        PendingChange[] pendingChanges = workspace.GetPendingChanges();
        progress.Advance(1);
        progress.SetCurrentItemText("Calculating intersected touched local TFS changes");
        PendingChange[] intersectedChanges = CalculateIntersectedTouchedLocalChanges(dcShelvedChanges, pendingChanges, workspace);
        progress.Advance(1);

        // When no local edit overlaps the shelveset, nothing is shelved and null is returned.
        if(intersectedChanges.IsEmpty())
        {
          return null;
        }

        progress.SetCurrentItemText("Shelving intersected touched TFS changes");
        // Same naming and Replace behaviour as the stash in ApplyAndCommit; the overlapping edits
        // stay pending in the workspace after this shelve.
        rollbackShelveset = this.GetUniqueShelvesetName(@"TC:TmpRollBack on ");
        workspace.Shelve(new Shelveset(workspace.VersionControlServer, rollbackShelveset, workspaceOwnerName),
                       intersectedChanges, ShelvingOptions.Replace);
        progress.Advance(1);
      }
      return rollbackShelveset;
    }

    /// <summary>
    /// Brings the workspace back to the state that was sent for the remote run: disappeared shelved
    /// items are unshelved again, and overlapping local edits are undone and replaced with their
    /// shelved versions.
    /// </summary>
    public void RestoreWorkspace(TFSDelayedCommitCookie tfsCookie, IProgressIndicator pi, IErrorManager errorManager)
    {
      // Eight units: three for the queries and overlap, one for the shelved query, one for finding
      // disappeared items, and one each for the unshelve, undo and the rest.
      using (pi.StartWithCheckForInterrupt(8, "Restoring TFS workspace to the Remote Run state"))
      {
        Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
        string dcShelvedChangesetName = tfsCookie.ShelvesetName;
        string workspaceOwnerName = workspace.OwnerName;

        pi.SetCurrentItemText("Query shelved TFS delayed commit changes");
        PendingChange[] dcShelvedChanges = GetPendingChangesFromSingleShelveset(workspace, dcShelvedChangesetName,
                                                                                workspaceOwnerName);
        pi.Advance(1);
        pi.SetCurrentItemText("Collecting pending TFS changes");
        PendingChange[] pendingChanges = workspace.GetPendingChanges();
        pi.Advance(1);
        pi.SetCurrentItemText("Calculating intersected touched TFS changes");
        PendingChange[] intersectedTouchedChanges = CalculateIntersectedTouchedLocalChanges(dcShelvedChanges, pendingChanges, workspace);
        pi.Advance(1);

        // get all local items for affected pending changes including disappeared
        HashSet<string> intersectedChangesLocalItems = GetLocalItems(intersectedTouchedChanges);

        pi.SetCurrentItemText("Query shelved TFS changes");
        PendingChange[] shelvedChanges = GetPendingChangesFromSingleShelveset(workspace, dcShelvedChangesetName,
                                                                              workspaceOwnerName) ;
        pi.Advance(1);

        pi.SetCurrentItemText("Search TFS items that doesn't have pending changes now");
        var disappearedItems = new List<string>();
        {
          // Collects target and source server paths of every current pending change, the same rule
          // GetServerItems applies, from a fresh query.
          HashSet<string> itemsPendingNow = new HashSet<string>();
          foreach (
            PendingChange pendingChange in
              workspace.GetPendingChanges())
          {
            if (pendingChange.ServerItem != null)
            {
              itemsPendingNow.Add(pendingChange.ServerItem);
            }
            if (pendingChange.SourceServerItem != null)
            {
              itemsPendingNow.Add(pendingChange.SourceServerItem);
            }
          }
          disappearedItems.AddRange(shelvedChanges.Where(change =>
                                                         ((change.ServerItem == null || !itemsPendingNow.Contains(change.ServerItem)) && (change.SourceServerItem == null || !itemsPendingNow.Contains(change.SourceServerItem)))).Select(change => change.ServerItem ?? change.SourceServerItem));
        }

        // Local paths of disappeared items join the reload and watch sets, so editors holding
        // those files reload after unshelving rewrites them.
        foreach (var disappearedItem in disappearedItems)
        {
          intersectedChangesLocalItems.Add(workspace.GetLocalItemForServerItem(disappearedItem));
        }
        pi.Advance(1);

        using (
          myVSIntegration.GetScheduleReloadCookie(intersectedChangesLocalItems))
        {
          using (
            myVSIntegration.GetSuspendWatchFilesCookie(
              intersectedChangesLocalItems))
          {
            pi.SetCurrentItemText("Unshelving reverted TFS changes");
            if (!disappearedItems.IsEmpty())
            {
              try
              {
                workspace.Unshelve(dcShelvedChangesetName, workspaceOwnerName,
                                   ItemSpec.FromStrings(disappearedItems.ToArray(), RecursionType.None));
              }
              catch (UnshelveException ex)
              {
                Logger.LogMessage("Disappeared count {0}", disappearedItems.Count);
                Logger.LogExceptionSilently(ex);
                errorManager.ReportError(
                  "Failed to unshelve pre-tested commit changes from TFS. " + ex.Message);
                // Returning here leaves the overlapping local edits untouched.
                return;                
              }
            }
            pi.Advance(1);

            // With no overlapping local edits, nothing is left to revert once the disappeared
            // items are back.
            if (intersectedTouchedChanges.IsEmpty())
            {
              return;
            }

            pi.SetCurrentItemText("Reverting touched TFS changes");
            // The overlapping edits are undone before the shelved versions are unshelved onto the
            // same paths.
            workspace.Undo(intersectedTouchedChanges);
            pi.Advance(1);

            HashSet<string> itemsToUnshelveSet = GetServerItems(intersectedTouchedChanges);
            var itemSpecs = new List<ItemSpec>();
            // Shelved changes are chosen by target or source server path, as in ApplyAndCommit, so
            // both names of a rename are covered.
            foreach (PendingChange pendingChange in shelvedChanges)
            {
              if (pendingChange.ServerItem != null && itemsToUnshelveSet.Contains(pendingChange.ServerItem))
              {
                itemSpecs.Add(new ItemSpec(pendingChange));
              }
              else if (pendingChange.SourceServerItem != null && itemsToUnshelveSet.Contains(pendingChange.SourceServerItem))
              {
                itemSpecs.Add(new ItemSpec(pendingChange));
              }
            }

            pi.SetCurrentItemText("Unshelving ordinary TFS changes");
            try
            {
              workspace.Unshelve(dcShelvedChangesetName, workspaceOwnerName, itemSpecs.ToArray());
            }
            catch (UnshelveException ex)
            {
              // The failure is reported but not thrown; the local edits undone above stay undone.
              Logger.LogExceptionSilently(ex);
              errorManager.ReportError(
                "Failed to unshelve pre-tested commit changes from TFS. " + ex.Message);
            }
          }
        }
      }
    }


    /// <summary>
    /// Checks in the shelved change list directly with the shelveset's comment, note and work
    /// items. Fourteen units: one for the query, three for the policy step and ten for the
    /// check-in. Failures are reported through the error manager with the shelveset name, and the
    /// shelveset is not deleted here.
    /// </summary>
    public void Commit(TFSDelayedCommitCookie tfsCookie, Shelveset commitShelve, IProgressIndicator pi, IErrorManager errorManager)
    {
      using (pi.StartWithCheckForInterrupt(14, "Commiting to TFS"))
      {
        Workspace workspace = myWorkspaceLocator.GetWorkspaceSafe();
        string dcShelvedChangesetName = tfsCookie.ShelvesetName;

        pi.SetCurrentItemText("Query shelved TFS changes");
        PendingChange[] shelvedChanges = GetPendingChangesFromSingleShelveset(workspace, dcShelvedChangesetName,
                                                                              workspace.OwnerName);
        pi.Advance(1);

        try
        {
          pi.SetCurrentItemText("Overriding TFS check-in policies");
          PolicyOverrideInfo policyOverride = null;
          // Policies are evaluated again only to build the override; without an override comment,
          // check-in runs with no override.
          if (!commitShelve.PolicyOverrideComment.IsEmpty())
          {
            // Only policies are evaluated; the failures found become the override's failure list.
            CheckinEvaluationResult checkinEvaluationResult = workspace.EvaluateCheckin(CheckinEvaluationOptions.Policies, shelvedChanges, shelvedChanges, commitShelve.Comment, commitShelve.CheckinNote, commitShelve.WorkItemInfo);
            policyOverride = new PolicyOverrideInfo(commitShelve.PolicyOverrideComment, checkinEvaluationResult.PolicyFailures);
          }
          pi.Advance(3);

          pi.SetCurrentItemText("Checkin in delayed commit changes to TFS");
          workspace.CheckIn(shelvedChanges, commitShelve.Comment, commitShelve.CheckinNote, commitShelve.WorkItemInfo, policyOverride);
          pi.Advance(10);
        }
        catch (CheckinException ex)
        {
          Logger.LogExceptionSilently(ex);
          var sb = new StringBuilder();
          sb.AppendLine("Impossible to commit your TFS changes because of conflict(s):");
          foreach (CheckinConflict checkinConflict in ex.Conflicts)
          {
            sb.AppendLine(checkinConflict.Message);
          }
          sb.AppendLine();
          sb.AppendLine(@"You can find your changes on the shelve named """ + dcShelvedChangesetName + @"""");
          errorManager.ReportError(sb.ToString());
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
          errorManager.ReportError(
            "Delayed commit was unable to commit your changes because of internal error in Microsoft Team Foundation Server:\n" +
            ex.Message + "\nYou can find your changes on the shelve named \"" + dcShelvedChangesetName +
            "\"");
        }
      }
    }


    /// <summary>
    /// Requires exactly one pending set for the name and owner. Zero or several sets, or any query
    /// failure, surface as a VcsException wrapping the cause.
    /// </summary>
    private static PendingChange[] GetPendingChangesFromSingleShelveset(
      Workspace workspace, string shelvesetName, string authenticatedUser)
    {
      try
      {
        // A null item-spec filter asks for every shelved change in shelvesets matching the name
        // and owner.
        PendingSet[] pendingSets = workspace.QueryShelvedChanges(shelvesetName, authenticatedUser, null);
        if (pendingSets == null || pendingSets.IsEmpty())
        {
          throw new VcsException(
            string.Format("Failed to query shelved changes for shelveset {0}. No shelved sets found.",
                          shelvesetName.QuoteIfNeeded()));
        }
        else if (pendingSets.HasMoreThan(1))
        {
          // Several matches report their number, for example "2 shelved sets found."
          throw new VcsException(
            string.Format("Failed to query shelved changes for shelveset {0}. {1} shelved sets found.",
                          shelvesetName.QuoteIfNeeded(), pendingSets.Length));
        }

        return pendingSets.Single().PendingChanges;
      }
      catch (Exception ex)
      {
        // Every exception from the try block, including the VcsExceptions thrown above, is wrapped
        // once more with the general message, so the specific text is found in the inner
        // exception.
        throw new VcsException(
          string.Format("Failed to query shelved changes for shelveset {0}",
                        shelvesetName), ex);
      }
    }

    /// <summary>
    /// Only file items are restored here, and each gets an edit pended before the shelved content
    /// is written, so the file is writable and tracked.
    /// </summary>
    private static void PerformManualUnshelve(Workspace workspace,
                                              IEnumerable<PendingChange> items2UnshelveManually)
    {
      // Only file items are handled; any other add in the list is passed over.
      foreach (
        var change in items2UnshelveManually.Where(change => change.ItemType == ItemType.File))
      {
        var localItem = workspace.GetLocalItemForServerItem(change.ServerItem);
        workspace.PendEdit(localItem);
        // The shelved content is written to the local path of the change's server item.
        change.DownloadShelvedFile(localItem);
      }
    }

    /// <summary>
    /// Always returns an array, possibly empty. For example, with $/P/a.cs shelved and local edits
    /// on $/P/a.cs and $/P/b.cs, b.cs is dropped for sharing no path, and a.cs stays only if
    /// TFSUtils.ChangesCoincident finds it differs from the shelved change.
    /// </summary>
    [NotNull]
    private static PendingChange[] CalculateIntersectedTouchedLocalChanges(IEnumerable<PendingChange> shelvedChanges, IEnumerable<PendingChange> pendingChanges, Workspace workspace)
    {
      HashSet<string> dcShelvedChangesServerItems = GetServerItems(shelvedChanges);
      var intersectedPendingChanges = new List<PendingChange>();
      foreach (
        PendingChange pendingChange in pendingChanges)
      {
        if ((pendingChange.ServerItem != null &&
             dcShelvedChangesServerItems.Contains(
               pendingChange.ServerItem)) ||
            (pendingChange.SourceServerItem != null &&
             dcShelvedChangesServerItems.Contains(
               pendingChange.SourceServerItem)))
        {
          intersectedPendingChanges.Add(pendingChange);
        }
      }

      // Returns pending changes that share a server path, target or source, with the shelveset but
      // do not coincide with any shelved change, so only local edits made after shelving count as
      // touched.
      return intersectedPendingChanges.Where(change => !shelvedChanges.Any(shelvedChange => TFSUtils.ChangesCoincident(change, shelvedChange, workspace))).ToArray();
    }

    /// <summary>
    /// Collects both target and source server paths into one set; a rename from $/P/old.cs to
    /// $/P/new.cs contributes both strings, and duplicates collapse.
    /// </summary>
    private static HashSet<string> GetServerItems(IEnumerable<PendingChange> pendingChanges)
    {
      var result = new HashSet<string>();
      foreach (
        var pendingChange in pendingChanges)
      {
        if (pendingChange.ServerItem != null)
        {
          result.Add(pendingChange.ServerItem);
        }
        if (pendingChange.SourceServerItem != null)
        {
          result.Add(pendingChange.SourceServerItem);
        }
      }

      return result;
    }

    /// <summary>
    /// Same rule for local paths: both the current and the source local path of each change are
    /// added when present.
    /// </summary>
    private static HashSet<string> GetLocalItems(IEnumerable<PendingChange> pendingChanges)
    {
      var result = new HashSet<string>();
      foreach (
        var pendingChange in pendingChanges)
      {
        if (pendingChange.LocalItem != null)
        {
          result.Add(pendingChange.LocalItem);
        }
        if (pendingChange.SourceLocalItem != null)
        {
          result.Add(pendingChange.SourceLocalItem);
        }
      }

      return result;
    }

    /// <summary>
    /// Dispatches a user action over the given changes. Undo goes through the executor task below;
    /// Open requires exactly one change, since Single throws otherwise; Diff always throws,
    /// pointing callers to the shell's diff component; any other action raises a VcsException
    /// naming it.
    /// </summary>
    public void PerformGroupAction(IEnumerable<VcsChange> changes, VcsChangeActionEnum action, IProgressIndicator progress)
    {
      var pendingChanges = changes.ToPendingChanges();
      switch (action)
      {
        case VcsChangeActionEnum.Undo:
          PerformUndoAction(pendingChanges);
          break;
        case VcsChangeActionEnum.Diff:
          throw new SyneLioException("Use IDiffViewerComponent in shell");
        case VcsChangeActionEnum.Open:
          mySolution.OpenFile(TFSUtils.GetFilePath(myWorkspaceLocator.GetWorkspaceSafe(), pendingChanges.Single()));
          break;
        default:
          throw new VcsException(string.Format("Action '{0}' is not supported.", action));
      }
    }

    /// <summary>
    /// Group-level check: Diff and Open need exactly one supported change, Undo needs every change
    /// to support it, and any other action is refused.
    /// </summary>
    public bool IsActionSupported(ICollection<VcsChange> changes, VcsChangeActionEnum action)
    {
      switch (action)
      {
        case VcsChangeActionEnum.Diff:
        case VcsChangeActionEnum.Open:
          // Diff and Open need exactly one change, while Undo applies to a group only when every
          // change in it supports Undo.
          return changes.CountIs(1) && this.IsActionSupported(changes.Single(), action);
        case VcsChangeActionEnum.Undo:
          return changes.All(change => this.IsActionSupported(change, action));
        default:
          return false;
      }
    }

    public bool IsActionSupported(VcsChange change, VcsChangeActionEnum action)
    {
      // Changes of other providers support no action here.
      TFSChange tfsChange = change as TFSChange;
      if (tfsChange == null)
      {
        return false;
      }

      switch (action)
      {
        case VcsChangeActionEnum.Open:
          // Open is refused for deletions, whether pended as a server delete or detected as a
          // local delete.
          return !tfsChange.Change.IsDelete && !tfsChange.Change.IsLocalItemDelete;
        case VcsChangeActionEnum.Diff:
          // Diff additionally excludes adds, which have no base revision to compare against.
          return this.IsActionSupported(tfsChange, VcsChangeActionEnum.Open) && !tfsChange.Change.IsAdd;
        case VcsChangeActionEnum.Undo:
          return true;
        default:
          return false;
      }
    }

    public IDiffViewerInfo GetNativeDiffViewerInfo()
    {
      return myDiffViewer;
    }

    /// <summary>
    /// Writes one revision of a change to outputFile. A null change throws ArgumentNullException,
    /// and a change of another provider fails the cast with InvalidCastException.
    /// </summary>
    public void ExportRevisionContent(VcsChange change, VcsRevisionEnum revision, string outputFile)
    {
      if (change == null)
      {
        throw new ArgumentNullException("change");
      }
      PendingChange pendingChange = ((TFSChange) change).Change;

      switch (revision)
      {
        case VcsRevisionEnum.BaseRevision:
          try
          {
            // A failed download is logged and rethrown as a user-facing error naming the file,
            // with the original as inner exception.
            pendingChange.DownloadBaseFile(outputFile);
          }
          catch (Exception ex)
          {
            Logger.LogExceptionSilently(ex);
            throw new VcsUserFriendlyException(string.Format("Error on downloading BASE revision of file {0}", change.FilePath), ex);
          }
          break;
        case VcsRevisionEnum.WorkingRevision:
          // The working revision is read from the local file, so pending local edits are included.
          File.Copy(pendingChange.LocalItem, outputFile, true);
          break;
        default:
          throw new ArgumentOutOfRangeException("revision");
      }
    }

    public long GetWorkspaceRevision(VcsChange change)
    {
      // The pending change's Version is the workspace version of the item its change is based on.
      return ((TFSChange) change).Change.Version;
    }

    public string GetUnifiedDiff(VcsChange change, VcsRevisionEnum revision)
    {
      // Unified diffs are not produced by this provider; every call throws.
      throw new NotSupportedException();
    }

    /// <summary>
    /// Virtual, so a subclass can replace the refresh. When the lifetime is still alive, the IDE
    /// command is queued on the dispatcher bound to that lifetime, and a failure of the command is
    /// caught by Logger.CatchSilent rather than escaping the queued action.
    /// </summary>
    protected virtual void TryRefreshTFSItemsStatus()
    {
      if (this.myLifetime.IsTerminated)
      {
        return;
      }

      this.myThreading.Dispatcher.BeginInvoke(this.myLifetime, "TFSDelayedCommitProvider::TryRefreshTFSItemsStatus", () =>
      {
        Logger.CatchSilent(() =>
        {
          this.myVSIntegration.ExecuteCommand(FILE_DOT_TFS_REFRESH_STATUS, String.Empty);
        });
      });
    }

    /// <summary>
    /// The server URL is computed once per call, and ToArray builds the TFSChange objects
    /// immediately instead of on each enumeration.
    /// </summary>
    private IEnumerable<TFSChange> ConstructChanges(Workspace workspace, IEnumerable<PendingChange> pendingChanges)
    {
      string serverUrl = TFSUtils.GetTFSServerURL(workspace.VersionControlServer.ServerGuid);
      return pendingChanges.Select(pendingChange => new TFSChange(this, workspace, pendingChange, serverUrl)).ToArray();
    }

    /// <summary>
    /// Each target maps to itself when it is an existing directory and to its parent otherwise;
    /// directories the server does not know are dropped before a single directory or a common root
    /// is chosen.
    /// </summary>
    private static FileSystemPath GetDirectoryToUpdate(IEnumerable<FileSystemPath> targets, VersionControlServer vcsServer)
    {
      var directories = EnumerableExJet.ToHashSet(targets.Select(path => path.ExistsDirectory ? path : path.Directory).Where(
        directory => IsTfsVersionedDirectory(directory, vcsServer)));
      // Several directories, or one that no longer exists, fall back to their common root, so a
      // single query still covers all targets.
      if (!directories.CountIs(1) || !directories.Single().ExistsDirectory)
      {
        return directories.GetRootDirectory();
      }
      return directories.Single();
    }

    /// <summary>
    /// One server round trip per candidate directory; First takes the result array for the single
    /// item spec passed in.
    /// </summary>
    private static bool IsTfsVersionedDirectory(FileSystemPath path, VersionControlServer versionControlServer)
    {
      // A directory counts as versioned when the server returns at least one extended item for it,
      // looking one level deep and including deleted items.
      return !versionControlServer.GetExtendedItems(new[]
                                                      {
                                                        new ItemSpec(path.FullPath, RecursionType.OneLevel)
                                                      }, DeletedState.Any, ItemType.Any).First().IsEmpty();
    }

    /// <summary>
    /// Runs the undo as a non-cancelable task on the single-threaded executor. The changes' local
    /// paths are gathered for the reload and watch cookies around Undo, and the IDE status refresh
    /// is requested only when the undo did not throw.
    /// </summary>
    private void PerformUndoAction(PendingChange[] changes)
    {
      Exception exception = null;
      myTaskExecutor.SingleThreaded.ExecuteTask("SyneLio - Reverting changes", TaskCancelable.No,
                                                progress =>
                                                {
                                                  try
                                                  {
                                                    var affectedPaths = new HashSet<string>();

                                                    Workspace workspace = this.myWorkspaceLocator.GetWorkspaceSafe();
                                                    // Paths are lowercased before they go into the
                                                    // reload and watch sets, so paths differing only in
                                                    // case collapse into one entry.
                                                    foreach (
                                                      var change in
                                                        changes.Select(
                                                          change =>
                                                          TFSUtils.GetFilePath(workspace, change).FullPath.ToLower()))
                                                    {
                                                      Logger.LogMessage("[TFS] Rollback {0}", change);
                                                      affectedPaths.Add(change);
                                                    }

                                                    using (
                                                      myVSIntegration.GetScheduleReloadCookie(
                                                        affectedPaths))
                                                    {
                                                      using (
                                                        myVSIntegration.GetSuspendWatchFilesCookie(
                                                          affectedPaths))
                                                      {
                                                        workspace.Undo(changes);
                                                      }
                                                    }

                                                    this.TryRefreshTFSItemsStatus();
                                                  }
                                                  catch (Exception ex)
                                                  {
                                                    Logger.LogExceptionSilently(ex);
                                                    exception = ex;
                                                  }
                                                });
      // The undo task runs on the executor; a failure inside it is captured and thrown here again
      // so the caller sees it.
      if (exception != null)
      {
        // The captured exception becomes the inner exception of a SyneLioException naming the
        // provider.
        throw new SyneLioException(string.Format("Failed to revert {0} changes.", PresentableName), exception);
      }
    }
    
    protected virtual string GetUniqueShelvesetName(string prefix)
    {
      // The current local time is appended to the prefix, so two names made within the same
      // time-string resolution are equal.
      return TFSUtils.GetValidShelvesetName(prefix + DateTime.Now);
    }

    /// <summary>
    /// Equality by server path only; changes with a null server path are not expected here, since
    /// GetHashCode would throw on them.
    /// </summary>
    private class PendingChangesComparer : IEqualityComparer<PendingChange>
    {
      #region IEqualityComparer<PendingChange> Members

      /// <summary>
      /// Two changes with the same server path are equal whatever their change type; C# string
      /// equality is ordinal and case-sensitive, and two null paths compare equal.
      /// </summary>
      public bool Equals(PendingChange x, PendingChange y)
      {
        return x.ServerItem == y.ServerItem;
      }

      public int GetHashCode(PendingChange obj)
      {
        return obj.ServerItem.GetHashCode();
      }

      #endregion
    }
  }
}
