/*
 * Commits a copy of a project item into another folder by replaying a Solution Explorer
 * drag-and-drop with the Control key held. The source item's hierarchy acts as the drop source and
 * the new parent's hierarchy as the drop target. Before the drop, files already at the created
 * items' paths are deleted; after it, the documents of all created files are saved. CopyDocument
 * fills a new file's document with the text of the old one.
 */
using System.Linq;
using JetBrains.Application;
using JetBrains.DocumentManagers;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction.Actions;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.ProjectModel.Transactions.Actions
{
  internal class VsCopyAction : CopyAction
  {
    /// <summary>
    /// Key-state flag passed to DragEnter and Drop; it marks the Control key as held, which in a
    /// drag-and-drop means copy rather than move.
    /// </summary>
    private const uint MK_CONTROL = 0x0008;

    private readonly DocumentManager myDocumentManager;
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    private readonly VSSolutionExplorer mySolutionExplorer;
    private readonly DocumentManagerOperations myDocumentOperations;
    private readonly UnguardedCallbackMerger myUnguardedCallbacks;

    public VsCopyAction(IProjectItem projectItem, IProjectFolder newParentItem, DocumentManager documentManager,
                        ProjectModelSynchronizer projectModelSynchronizer,
                        UnguardedCallbackMerger unguardedCallbacks,
                        VSSolutionExplorer solutionExplorer,
                        IShellLocks locks, DocumentManagerOperations documentOperations)
      : base(projectItem, newParentItem, locks)
    {
      myDocumentManager = documentManager;
      myProjectModelSynchronizer = projectModelSynchronizer;
      myUnguardedCallbacks = unguardedCallbacks;
      mySolutionExplorer = solutionExplorer;
      myDocumentOperations = documentOperations;
    }

    public override void Commit()
    {
      FileSystemPath sourceLocation = SourceLocation;
      IProject sourceProject = SourceProject;
      // The source lookup ignores errors and may return null. Both a missing item and a hierarchy
      // that cannot act as a drop source end in the exception below.
      VsHierarchyItem sourceItem = myProjectModelSynchronizer.GetHierarchyItemByProjectItemCore(sourceProject, sourceLocation, SourceItem is IProjectFile, false, OnError.Ignore);
      var dropDataSource = sourceItem != null ? sourceItem.Hierarchy as IVsHierarchyDropDataSource : null;
      
      if (dropDataSource == null)
        throw new System.ApplicationException(
          $"CommitRenameProjectItem: cannot find a hierarchy corresponding to the item {sourceLocation}");

      VsHierarchyItem targetItem = myProjectModelSynchronizer.GetHierarchyItemByProjectItem(NewParentItem, false);
      var dropDataTarget = (IVsHierarchyDropDataTarget) targetItem.Hierarchy;

      if (dropDataTarget == null)
        throw new System.ApplicationException(
          $"CommitRenameProjectItem: cannot find a hierarchy corresponding to the item {NewParentItem.Location}");

      // Each created item's file is removed from disk if present; a failure for one item is
      // swallowed and the other items are still processed.
      CollectionUtil.ForEach(CreatedItems, item =>
        {
          Logger.CatchSilent(() =>
            {
              if (item.Location.ExistsFile)
                FileSystemPathEx.Delete(item.Location);
            });
        });

      myUnguardedCallbacks.ExpectUnguardedCallback(() =>
        {
          IVsUIHierarchyWindow window = mySolutionExplorer.ActivateToolWindow(true);
          int result;

          var hierarchy = sourceItem.Hierarchy as IVsUIHierarchy;
          if (hierarchy == null)
            throw new System.ApplicationException(
              "CommitRenameProjectItem: cannot cast source to a IVsUIHierarchy");
          // The source is expanded and selected in the activated Solution Explorer window before
          // the drop info is taken from it.
          result = window.ExpandItem(hierarchy, (uint)sourceItem.ItemId, EXPANDFLAGS.EXPF_SelectItem);
          uint effects;
          Microsoft.VisualStudio.OLE.Interop.IDataObject dataObject;
          IDropSource dropSource;
          // The source supplies the data object and the allowed effects. The same effects variable
          // is then passed by reference through DragEnter and Drop against the target folder's
          // item id.
          result = dropDataSource.GetDropInfo(out effects, out dataObject, out dropSource);
          result = dropDataTarget.DragEnter(dataObject, MK_CONTROL, (uint) targetItem.ItemId, ref effects);
          result = dropDataTarget.Drop(dataObject, MK_CONTROL, (uint) targetItem.ItemId, ref effects);
          result = dropDataTarget.DragLeave();
        });
      // Only created project files have documents; each one is saved after the drop has finished.
      CollectionUtil.ForEach(CreatedItems.OfType<IProjectFile>(), file =>
        {
          myDocumentOperations.SaveDocument(file.GetDocument());
        });
    }

    /// <summary>
    /// Gets or creates documents for both files and overwrites the whole new document with the old
    /// document's current text.
    /// </summary>
    protected override void CopyDocument(IProjectFile oldProjectFile, IProjectFile newProjectFile)
    {
      IDocument document = myDocumentManager.GetOrCreateDocument(newProjectFile);
      IDocument documentCopy = myDocumentManager.GetOrCreateDocument(oldProjectFile);
      document.ReplaceText(document.DocumentRange, documentCopy.GetText());
    }
  }
}
