/*
 * Supplies the Visual Studio flavour of the project-model editor, a solution component that builds
 * VS-specific transaction actions for adding, renaming, copying, moving and removing items and
 * references. The constructor stores the injected collaborators, and each Create…Action override
 * passes a different subset of them, together with the inherited Locks and
 * ModuleReferenceResolveManager, into the matching Vs…Action. Folder creation is narrowed here:
 * CanAddFolder and CreateAddFolderAction both reject a folder path whose parent directory is not
 * the parent folder's location.
 */
using System;
using EnvDTE;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers.impl;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Caches;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.Transaction.Actions;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.ProjectModel.Update;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.ProjectModel.Transactions.Actions;
using Microsoft.VisualStudio.Shell.Interop;
using DocumentManager = JetBrains.DocumentManagers.DocumentManager;
using JetBrains.VsIntegration.ProjectModel;

namespace JetBrains.VsIntegration.ProjectModel.Transactions
{
  [SolutionComponent]
  internal class VsProjectModelEditor : ProjectModelEditorBase
  {
    /// <summary>
    /// These collaborators are only handed on to the action objects built below; the editor does
    /// not call them itself.
    /// </summary>
    [NotNull] private readonly DocumentManager myDocumentManager;
    [NotNull] private readonly DocumentManagerOperations myDocumentOperations;
    [NotNull] private readonly ProjectModelSynchronizer myProjectModelSynchronizer;
    [NotNull] private readonly VSSolutionExplorer mySolutionExplorer;
    [NotNull] private readonly UnguardedCallbackMerger myUnguardedCallbacks;
    [NotNull] private readonly VsDocumentManagerSynchronization myVSDocumentManagerSynchronization;
    [NotNull] private readonly IAssemblyCollection myAssemblyCollection;

    public VsProjectModelEditor([NotNull] ProjectModelSynchronizer projectModelSynchronizer,
      [NotNull] ISolution solution,
      [NotNull] VsSolutionUnguardedCallbacks vsSolutionUnguardedCallbacks,
      [NotNull] DocumentManagerOperations documentOperations,
      [NotNull] IProjectModelTransactionManager projectModelTransactionManager,
      [NotNull] VSSolutionExplorer solutionExplorer,
      [NotNull] DocumentManager documentManager,
      [NotNull] IShellLocks locks,
      [NotNull] VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
      [NotNull] ModuleReferenceResolveManager moduleReferenceResolveManager,
      [NotNull] IAssemblyCollection assemblyCollection)
      : base(solution, projectModelTransactionManager, locks, moduleReferenceResolveManager)
    {
      myProjectModelSynchronizer = projectModelSynchronizer;
      myDocumentOperations = documentOperations;
      mySolutionExplorer = solutionExplorer;
      myDocumentManager = documentManager;
      myVSDocumentManagerSynchronization = vsDocumentManagerSynchronization;
      myAssemblyCollection = assemblyCollection;
      // Only the merger exposed by the callbacks component is kept, so every action built by this
      // editor receives this same instance.
      myUnguardedCallbacks = vsSolutionUnguardedCallbacks.UnguardedCallbacks;
    }

    public override bool CanAddFolder(IProjectFolder parentFolder, string name, FileSystemPath folderPath, out string reason)
    {
      // A null path skips the check and defers to the base rule. Example: with the parent at
      // C:\Proj\Src, a path C:\Proj\Src\New has Directory C:\Proj\Src and passes; C:\Other\New
      // does not, so reason is set and false is returned.
      if (folderPath != null && folderPath.Directory != parentFolder.Location)
      {
        reason = "Creation of virtual folders is not supported";
        return false;
      }
      return base.CanAddFolder(parentFolder, name, folderPath, out reason);
    }

    protected override AddFileAction CreateAddFileAction(IProjectFolder parentFolder, FileSystemPath location)
    {
      return new VsAddFileAction(parentFolder, location, myDocumentOperations, myProjectModelSynchronizer, myUnguardedCallbacks, Locks, myVSDocumentManagerSynchronization);
    }

    protected override AddFolderAction CreateAddFolderAction(IProjectFolder parentFolder, string name, [CanBeNull] FileSystemPath folderPath)
    {
      // The same rule as CanAddFolder, enforced by throwing here, so an action for a folder
      // outside its parent's directory is never built.
      if (folderPath != null && folderPath.Directory != parentFolder.Location)
        throw new InvalidOperationException("Creation of virtual folders is not supported");

      return new VsAddProjectFolderAction(parentFolder, name, myProjectModelSynchronizer, myUnguardedCallbacks, Locks, myVSDocumentManagerSynchronization);
    }

    protected override RenameAction CreateRenameAction(IProjectItem projectItem, string newName)
    {
      return new VsRenameAction(projectItem, newName, myProjectModelSynchronizer, myUnguardedCallbacks, Locks);
    }

    protected override CopyAction CreateCopyAction(IProjectItem projectItem, IProjectFolder newParentItem)
    {
      // Copy is the only action that gets the document manager, and it also receives the solution
      // explorer and document operations.
      return new VsCopyAction(projectItem, newParentItem, myDocumentManager, myProjectModelSynchronizer, myUnguardedCallbacks, mySolutionExplorer, Locks, myDocumentOperations);
    }

    protected override RemoveAction CreateRemoveAction(IProjectItem projectItem)
    {
      return new VsRemoveAction(projectItem, myProjectModelSynchronizer, myUnguardedCallbacks, Locks);
    }

    protected override MoveAction CreateMoveAction(IProjectItem projectItem, IProjectFolder newParentItem)
    {
      return new VsMoveAction(projectItem, newParentItem, myDocumentOperations, myProjectModelSynchronizer, myUnguardedCallbacks, mySolutionExplorer, Locks);
    }

    protected override AddReferenceAction CreateAddReferenceAction(IProject project, IModule referenceToAdd)
    {
      return new VsAddReferenceAction(project, referenceToAdd, Locks, myProjectModelSynchronizer, ModuleReferenceResolveManager);
    }

    protected override AddReferenceAction2 CreateAddReferenceAction2(IProject project, FileSystemPath fullPathToReferencedLibrary)
    {
      return new VsAddReferenceAction2(project, fullPathToReferencedLibrary, Locks, ModuleReferenceResolveManager, myProjectModelSynchronizer);
    }

    protected override RemoveReferenceAction CreateRemoveReferenceAction(IProjectToModuleReference referenceToRemove)
    {
      // Removing a reference is the only reference action that also receives the assembly
      // collection.
      return new VsRemoveReferenceAction(referenceToRemove, Locks, ModuleReferenceResolveManager, myProjectModelSynchronizer, myAssemblyCollection);
    }
  }
}
