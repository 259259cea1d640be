/*
 * Carries out a project-item move in Visual Studio by replaying a drag and drop from the item's
 * old hierarchy node onto the node of its new parent folder. Commit first moves the item in the
 * project model and saves the documents of the moved files. It then resolves the source node from
 * the old path and the target node from the new parent. The select, drag and drop calls are
 * wrapped in a callback and handed to the shared UnguardedCallbackMerger, and they use the source
 * and target resolved beforehand.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentManagers;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Transaction.Actions;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using Microsoft.VisualStudio.Shell.Interop;
using IDataObject=Microsoft.VisualStudio.OLE.Interop.IDataObject;
using ApplicationException=System.ApplicationException;

namespace JetBrains.VsIntegration.ProjectModel.Transactions.Actions
{
  /// <summary>
  /// Move action whose Commit asks Visual Studio to relocate the item through its hierarchy drag
  /// and drop interfaces rather than moving files itself.
  /// </summary>
  internal class VsMoveAction : MoveAction
  {
    /// <summary>
    /// Used by the visitor to save open documents before the hierarchy move is requested.
    /// </summary>
    private readonly DocumentManagerOperations myDocumentOperations;
    /// <summary>
    /// Maps project-model items to Visual Studio hierarchy nodes for both the source and the target
    /// of the move.
    /// </summary>
    private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    /// <summary>
    /// Gives access to the Solution Explorer window, where the source node is selected before the
    /// drop data is taken.
    /// </summary>
    private readonly VSSolutionExplorer mySolutionExplorer;
    /// <summary>
    /// Receives the callback that performs the Visual Studio side of the move.
    /// </summary>
    private readonly UnguardedCallbackMerger myUnguardedCallbacks;

    public VsMoveAction([NotNull] IProjectItem projectItem,
                        [NotNull] IProjectFolder newParentItem,
                        [NotNull] DocumentManagerOperations documentOperations,
                        [NotNull] ProjectModelSynchronizer projectModelSynchronizer,
                        [NotNull] UnguardedCallbackMerger unguardedCallbacks,
                        [NotNull] VSSolutionExplorer solutionExplorer,
                        [NotNull] IShellLocks locks)
      : base(projectItem, newParentItem, locks)
    {
      myDocumentOperations = documentOperations;
      myProjectModelSynchronizer = projectModelSynchronizer;
      myUnguardedCallbacks = unguardedCallbacks;
      mySolutionExplorer = solutionExplorer;
      myProjectModelSynchronizer = projectModelSynchronizer;
    }

    /// <summary>
    /// Throws ApplicationException when the source node is missing or is not a drop data source, or
    /// when the target cast yields null.
    /// </summary>
    public override void Commit()
    {
      ((ProjectItemBase) ProjectItem).DoMove(OldParentItem);
      // Writes the open document of every project file under the moved item to disk before Visual
      // Studio is asked to relocate the files.
      ProjectItem.Accept(new MySaveFileVisitor(myDocumentOperations));

      // The lookup uses OldPath because the model item has already been moved by DoMove.
      // OnError.Ignore lets the lookup return null instead of failing, and that null is handled on
      // the next line.
      var sourceItem =
        myProjectModelSynchronizer.GetHierarchyItemByProjectItemCore(
          ProjectItem.GetProject(), OldPath, ProjectItem is IProjectFile, false, OnError.Ignore);
      // A missing source node and a hierarchy without IVsHierarchyDropDataSource both lead to
      // null, and therefore to the same exception.
      var dropDataSource = sourceItem != null
        ? sourceItem.Hierarchy as IVsHierarchyDropDataSource
        : null;
      if (dropDataSource == null)
        throw new ApplicationException(string.Format(
          "CommitRenameProjectItem: cannot find a hierarchy corresponding to the item {0}", OldPath));

      // The target is the hierarchy node of the new parent folder, and its ItemId is where the
      // drop lands.
      var targetItem = myProjectModelSynchronizer.GetHierarchyItemByProjectItem(NewParentItem, false);
      var dropDataTarget = (IVsHierarchyDropDataTarget) targetItem.Hierarchy;
      if (dropDataTarget == null)
        throw new ApplicationException(string.Format(
          "CommitRenameProjectItem: cannot find a hierarchy corresponding to the item {0}", NewParentItem.Location));

      // Everything inside this callback works on the hierarchy window and the drop interfaces
      // captured above, not on the project model.
      myUnguardedCallbacks.ExpectUnguardedCallback(() =>
                                                     {
                                                       // The hierarchy window is activated so that the
                                                       // source node can be selected in it.
                                                       IVsUIHierarchyWindow vsHierarchyWindow = mySolutionExplorer.ActivateToolWindow(true);
                                                       var hierarchy = sourceItem.Hierarchy as IVsUIHierarchy;
                                                       if (hierarchy == null)
                                                         throw new ApplicationException(
                                                           "CommitRenameProjectItem: cannot cast source to a IVsUIHierarchy");
                                                       // Selecting the source node with EXPF_SelectItem
                                                       // makes it the current selection, and GetDropInfo
                                                       // builds its data object from that selection.
                                                       int hres =
                                                         vsHierarchyWindow.ExpandItem(hierarchy, (uint) sourceItem.ItemId,
                                                                                      EXPANDFLAGS.EXPF_SelectItem);
                                                       uint okEffects;
                                                       IDataObject dataObject;
                                                       IDropSource dropSource;

                                                       // GetDropInfo returns the allowed drop effects, the
                                                       // data object describing the dragged item and the
                                                       // drop source.
                                                       hres = dropDataSource.GetDropInfo(out okEffects, out dataObject, out dropSource);
                                                       // DragEnter, Drop and DragLeave run in that order on
                                                       // the target ItemId with key state 0, as a real drag
                                                       // over the target would. okEffects is passed by ref
                                                       // so the target can narrow the allowed effects
                                                       // before the drop.
                                                       hres = dropDataTarget.DragEnter(dataObject, 0, (uint) targetItem.ItemId, ref okEffects);
                                                       hres = dropDataTarget.Drop(dataObject, 0, (uint) targetItem.ItemId, ref okEffects);
                                                       hres = dropDataTarget.DragLeave();
                                                     });
    }

    /// <summary>
    /// Recursive visitor that saves the document of each ordinary file reached under the moved
    /// item.
    /// </summary>
    private class MySaveFileVisitor : RecursiveProjectVisitor
    {
      private readonly DocumentManagerOperations myDocumentOperations;

      public MySaveFileVisitor(DocumentManagerOperations documentOperations)
      {
        myDocumentOperations = documentOperations;
      }

      /// <summary>
      /// Returns without saving for invalid files, for files with no owning project, for the
      /// project's own file and for the solution file. Every other file has its document saved.
      /// </summary>
      public override void VisitProjectFile(IProjectFile projectFile)
      {
        base.VisitProjectFile(projectFile);

        if (!projectFile.IsValid())
          return;

        var ownerProject = projectFile.GetProject();
        if (ownerProject == null) return;

        // Project and solution files are handled by the project system itself, so they are not
        // saved through the document manager.
        if (ownerProject.ProjectFile == projectFile)
          return;

        if (projectFile.GetSolution().SolutionFile == projectFile)
          return;

        myDocumentOperations.SaveDocument(projectFile.GetDocument());
      }
    }
  }
}
