using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction.Actions;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using Microsoft.VisualStudio.Shell.Interop;
using JetBrains.VsIntegration.DocumentModel;

namespace JetBrains.VsIntegration.ProjectModel.Transactions.Actions
{
  internal class VsAddFileAction : AddFileAction
  {
    private readonly DocumentManagerOperations myDocumentOperations;
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    private readonly UnguardedCallbackMerger myUnguardedCallbacks;
    private readonly VsDocumentManagerSynchronization myVsDocumentManagerSynchronization;

    public VsAddFileAction([NotNull] IProjectFolder parentFolder, [NotNull] FileSystemPath location,
                           DocumentManagerOperations documentOperations,
                           ProjectModelSynchronizer projectModelSynchronizer,
                           UnguardedCallbackMerger unguardedCallbacks,
                           IShellLocks locks,
                           VsDocumentManagerSynchronization vsDocumentManagerSynchronization)
      : base(parentFolder, location, locks)
    {
      myDocumentOperations = documentOperations;
      myProjectModelSynchronizer = projectModelSynchronizer;
      myUnguardedCallbacks = unguardedCallbacks;
      myVsDocumentManagerSynchronization = vsDocumentManagerSynchronization;
    }

    public override void Commit()
    {
      // The document is saved before the environment is asked to add the item so the file on disk
      // has the current text.
      myDocumentOperations.SaveDocument(AddedFile.GetDocument());

      IProjectFolder parentFolder = AddedFile.ParentFolder;
      FileSystemPath location = AddedFile.Location;
      using (Locks.UsingWriteLock())
      {
        // AddItem fails if the item already exists in the project. Most frequently, it means
        // that when we'll process the notification from VS about file addition nothing will be changed in the project model.
        // So to forestall this pointless change we awaited for the AddItem method to return, and
        // everything is already in its place, so that nothing more changed when we receive the notification.
        var hitemFolder = myProjectModelSynchronizer.TryGetHierarchyItemByProjectItem(parentFolder, false);
        var vsProject = hitemFolder != null ? hitemFolder.Hierarchy as IVsProject : null;
        if (vsProject != null)
        {
          VSADDRESULT[] result = new VSADDRESULT[1];
          // A file inside the parent folder's directory is added as is; one outside it is
          // linked instead.
          VSADDITEMOPERATION operation = parentFolder.Location.IsPrefixOf(location)
                                           ? VSADDITEMOPERATION.VSADDITEMOP_OPENFILE
                                           : VSADDITEMOPERATION.VSADDITEMOP_LINKTOFILE;
          // The call is wrapped in both callback mergers so the notifications the environment
          // raises while adding the item are expected by both the project model and the document
          // synchronization.
          myUnguardedCallbacks.ExpectUnguardedCallback(
            () =>
              myVsDocumentManagerSynchronization.UnguardedCallbacks.ExpectUnguardedCallback(
                () =>
                  vsProject.AddItem((uint) hitemFolder.ItemId, operation, location.Name, 1, new [] {location.FullPath},
                                    System.IntPtr.Zero, result)));
        }
        else
        {
          // Without a hierarchy for the parent folder the commit cannot proceed and fails the
          // transaction.
          throw new System.ApplicationException(
            $"CommitAddProjectFile: cannot find a hierarchy corresponding to the item {parentFolder.Location}");
        }
      }
    }
  }
}
