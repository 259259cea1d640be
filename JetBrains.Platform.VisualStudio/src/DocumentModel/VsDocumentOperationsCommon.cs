/*
 * Reacts to the running document table reporting a save. For documents that belong to a project it
 * finds the matching project file, marks that file as reconciled with its in-memory version and
 * raises the document-saved notification. The subscription is made in the constructor and lasts
 * for the given lifetime. The handler is marked guarded, so the project-model work is handed to
 * the shared UnguardedCallbackMerger and runs later under a read lock.
 */
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.Interop.Events;
using JetBrains.VsIntegration.Interop.Shim.Shell;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using System.Linq;


namespace JetBrains.VsIntegration.DocumentModel
{
  public abstract class VsDocumentOperationsCommon : DocumentOperationsImpl
  {
    protected VsDocumentOperationsCommon(Lifetime lifetime,
      IShellLocks locks, ChangeManager changeManager, ISolution solution,
      ProjectModelSynchronizer projectModelSynchronizer, DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage,
      VsRunningDocumentTableEvents vsRunningDocumentTableEvents, IVsRunningDocumentTable rdt, VsDocumentManagerSynchronization vsDocumentManagerSynchronization)
      : base(lifetime, solution, locks, changeManager, documentToProjectFileMappingStorage)
    {
      // The lifetime is passed on so that the queued work is bound to it too; only the cookie is
      // taken from the event args.
      vsRunningDocumentTableEvents.AfterSave.Advise(lifetime, args => OnRdtAfterSave(lifetime, args.Value, rdt, vsDocumentManagerSynchronization, projectModelSynchronizer, documentToProjectFileMappingStorage));
    }

    [Guard(Rgc.Guarded)]
    private void OnRdtAfterSave(Lifetime lifetime, VSCOOKIE docCookie, IVsRunningDocumentTable rdt, VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
      ProjectModelSynchronizer projectModelSynchronizer, DocumentToProjectFileMappingStorage documentToProjectFileMappingStorage)
    {
      docCookie.AssertValid();
      VSRDTFLAGS _1; uint _2; uint _3; string _4; VsHierarchyItem hitem; object _6;
      // Only the hierarchy item is used; the other outputs are discarded.
      rdt.GetDocumentInfo(docCookie, out _1, out _2, out _3, out _4, out hitem, out _6);
      if (hitem == null)
        // doc can be not from proj
        return;
      // Runs now or later through the merger under the name OnRdtAfterSave; the body takes a read
      // lock because it reads the project model.
      vsDocumentManagerSynchronization.UnguardedCallbacks.ExecuteOrQueueOrMerge(
        lifetime, "OnRdtAfterSave", () => myLocks.ExecuteWithReadLock(() =>
        {
          // Note: we can't use projectModelSynchronizer.TryGetProjectFile here, because reconciliation not necessarily happens after save: we can have doc with changes (but unchanged FS-version) or wa have fs-change (but doc content is unchanged since fs-creation)
          var projectFile = projectModelSynchronizer.TryGetProjectItemByHierarchyItem(hitem, false) as IProjectFile;
          // A missing or invalidated project file is only logged at verbose level, and no saved
          // notification is sent.
          if (projectFile == null || !projectFile.IsValid())
          {
            Logger.LogMessage(LoggingLevel.VERBOSE, "Can't find project file for VSCOOKIE {0}.", docCookie);
            return;
          }
          projectFile.MarkReconciledWithInMemoryVersion();
          // A project file with no mapped document is still marked reconciled but raises no event.
          IDocument document = documentToProjectFileMappingStorage.TryGetDocument(projectFile);
          if (document != null)
            // Notify doc manager that this document has been saved by more reliable VS source.
            OnAfterDocumentSaved(new DocumentSavedEventArgs(document));
        }));
    }
  }
}
