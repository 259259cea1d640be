/*
 * Forms the shared base of project model editors. Each editing method first runs its matching Can*
 * check and throws InvalidOperationException carrying the reason when the check fails. It then
 * builds an action through an abstract factory method, applies the action at once with Prepare,
 * and registers it with the transaction handler that is current at that moment. The Can* checks
 * chain with &&, so the reason returned comes from the first check that fails. The reference
 * methods skip validation. The two static helpers move or delete disk entries and wrap any failure
 * with the paths involved.
 */
using System;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.ProjectModel.Model2.Transaction.Actions;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  public abstract class ProjectModelEditorBase : IProjectModelEditor
  {
    private readonly ISolution mySolution;
    private readonly IProjectModelTransactionManager myProjectModelTransactionManager;
    private readonly IShellLocks myLocks;
    private readonly ModuleReferenceResolveManager myModuleReferenceResolveManager;

    protected ProjectModelEditorBase(ISolution solution, IProjectModelTransactionManager projectModelTransactionManager, IShellLocks locks, ModuleReferenceResolveManager moduleReferenceResolveManager)
    {
      mySolution = solution;
      myProjectModelTransactionManager = projectModelTransactionManager;
      myLocks = locks;
      myModuleReferenceResolveManager = moduleReferenceResolveManager;
    }

    protected IShellLocks Locks
    {
      get { return myLocks; }
    }

    protected ModuleReferenceResolveManager ModuleReferenceResolveManager
    {
      get { return myModuleReferenceResolveManager; }
    }

    /// <summary>
    /// Read from the manager on every call, so each change joins whichever transaction is current
    /// when the edit is made.
    /// </summary>
    private IProjectModelTransactionHandler CurrentTransactionHandler
    {
      get { return myProjectModelTransactionManager.CurrentTransactionHandler; }
    }

    #region IProjectModelEditor Members

    public virtual IProjectFile AddFile(IProjectFolder parentFolder, FileSystemPath location)
    {
      string reason;

      if (!CanAddFile(parentFolder, location, out reason))
        throw new InvalidOperationException(reason);

      // Prepare runs before registration, so a Prepare that throws leaves nothing registered with
      // the transaction.
      var addFileAction = CreateAddFileAction(parentFolder, location);
      IProjectFile result = addFileAction.Prepare();
      CurrentTransactionHandler.RegisterNewChange(addFileAction);
      return result;
    }

    /// <summary>
    /// A null argument makes this throw instead of returning false, because CheckArgumentForNull
    /// throws.
    /// </summary>
    public bool CanAddFile(IProjectFolder parentFolder, FileSystemPath location, out string reason)
    {
      return CheckArgumentForNull(parentFolder, "parentFolder", out reason) &&
             CheckArgumentForNull(location, "location", out reason) &&
             CheckSolution(parentFolder.GetSolution(), out reason) &&
             CheckLocationExists(location.Directory, out reason) &&
             CheckFileName(location.Name, out reason);
    }

    /// <summary>
    /// Currently accepts every location and always returns an empty reason.
    /// </summary>
    private bool CheckLocationExists(FileSystemPath location, out string reason)
    {
      reason = string.Empty;
      return true;
    }

    /// <summary>
    /// Rejects names with surrogate, control or platform-invalid characters, then rejects a few
    /// reserved names. Whole names are compared after upper-casing, so "con" is rejected while
    /// "con.txt" passes.
    /// </summary>
    private static bool CheckFileName(string name, out string reason)
    {
      char[] badCharacters = FileSystemDefinition.InvalidFileNameChars;
      if (name.Any(c => (Char.IsSurrogate(c) || Char.IsControl(c) || badCharacters.Contains(c))))
      {
        reason = "File name contains invalid characters";
        return false;
      }

      string upperCasedName = name.ToUpperInvariant();
      if (upperCasedName == "." || upperCasedName == ".." || upperCasedName == "CON" ||
          upperCasedName == "AUX" || upperCasedName == "PRN" || upperCasedName == "COM1")
      {
        reason = string.Format("Invalid file name '{0}'", name);
        return false;
      }

      reason = string.Empty;
      return true;
    }

    /// <summary>
    /// The optional folderPath is passed to the action unchecked; CanAddFolder validates only the
    /// parent, the name and the solution.
    /// </summary>
    public virtual IProjectFolder AddFolder(IProjectFolder parentFolder, string name,
      [CanBeNull] FileSystemPath folderPath = null)
    {
      string reason;
      if (!CanAddFolder(parentFolder, name, folderPath, out reason))
        throw new InvalidOperationException(reason);

      var addFolderAction = CreateAddFolderAction(parentFolder, name, folderPath);
      IProjectFolder result = addFolderAction.Prepare();
      CurrentTransactionHandler.RegisterNewChange(addFolderAction);
      return result;
    }

    public virtual bool CanAddFolder(IProjectFolder parentFolder, string name,
      [CanBeNull] FileSystemPath folderPath, out string reason)
    {
      return CheckArgumentForNull(parentFolder, "parentFolder", out reason) &&
             CheckArgumentForNull(name, "name", out reason) &&
             CheckSolution(parentFolder.GetSolution(), out reason) &&
             CheckFileName(name, out reason);
    }

    public void Rename(IProjectItem projectItem, string newName)
    {
      string reason;
      if (!CanRename(projectItem, newName, out reason))
        throw new InvalidOperationException(reason);

      RenameAction renameAction = CreateRenameAction(projectItem, newName);
      renameAction.Prepare();
      CurrentTransactionHandler.RegisterNewChange(renameAction);
    }

    /// <summary>
    /// The checks run in this order: arguments, solution, solution project, project file, linked
    /// item, then the new name's characters.
    /// </summary>
    public bool CanRename(IProjectItem projectItem, string newName, out string reason)
    {
      bool projectItemChecked = CheckArgumentForNull(projectItem, "projectItem", out reason) &&
                                CheckArgumentForNull(newName, "newName", out reason) &&
                                CheckSolution(projectItem.GetSolution(), out reason);
      if (!projectItemChecked)
        return false;

      if (projectItem == mySolution.SolutionProject)
      {
        reason = "Rename of the solution project is prohibited";
        return false;
      }

      if (projectItem == projectItem.GetProject().ProjectFile)
      {
        reason = "Rename of the project file is prohibited";
        return false;
      }

      // Copy restrictions of VisualStudio ;)
      if (projectItem.IsLinked)
      {
        reason = "Rename of linked files is prohibited";
        return false;
      }

      return CheckFileName(newName, out reason);
    }

    /// <summary>
    /// Never returns false: a null argument raises ArgumentNullException, so callers of the Can*
    /// methods get an exception rather than a false result.
    /// </summary>
    private bool CheckArgumentForNull(object arg, string argName, out string reason)
    {
      if (arg == null)
      {
        reason = string.Format("Argument '{0}' is null", argName);
        throw new ArgumentNullException(reason);
      }

      reason = string.Empty;
      return true;
    }

    /// <summary>
    /// Compares by reference with the solution this editor was built for.
    /// </summary>
    private bool CheckSolution(ISolution solution, out string reason)
    {
      if (solution != mySolution)
      {
        reason = "Attempting to perform operation on element from another solution";
        return false;
      }

      reason = string.Empty;
      return true;
    }

    public IProjectItem Copy(IProjectItem projectItem, IProjectFolder newParentItem)
    {
      string reason;

      if (!CanCopy(projectItem, newParentItem, out reason))
        throw new InvalidOperationException(reason);

      var copyAction = CreateCopyAction(projectItem, newParentItem);
      IProjectItem result = copyAction.Prepare();

      CurrentTransactionHandler.RegisterNewChange(copyAction);
      return result;
    }

    /// <summary>
    /// The destination is not null-checked. A duplicate is found by looking up the item's name
    /// among the destination's sub-items.
    /// </summary>
    public bool CanCopy(IProjectItem projectItem, IProjectFolder newParentItem, out string reason)
    {
      var projectItemChecked = CheckArgumentForNull(projectItem, "projectItem", out reason) &&
             CheckSolution(projectItem.GetSolution(), out reason);
      if (!projectItemChecked)
        return false;

      if (projectItem == mySolution.SolutionProject)
      {
        reason = "Copy of the solution project is prohibited";
        return false;
      }

      if (projectItem == projectItem.GetProject().ProjectFile)
      {
        reason = "Copy of the project file is prohibited";
        return false;
      }

      // Copy restrictions of VisualStudio. Due to implementation, we cannot copy projects...
      if (projectItem is IProject)
      {
        reason = "Copy of project if prohibited";
        return false;
      }

      if (newParentItem.GetSubItem(projectItem.Name) != null)
      {
        reason = string.Format("Item with the same name '{0}' already exists in destination folder", projectItem.Name);
        return false;
      }

      reason = string.Empty;
      return true;
    }

    public void Move(IProjectItem projectItem, IProjectFolder newParentItem)
    {
      string reason;

      if (!CanMove(projectItem, newParentItem, out reason))
        throw new InvalidOperationException(reason);

      MoveAction moveAction = CreateMoveAction(projectItem, newParentItem);
      moveAction.Prepare();
      CurrentTransactionHandler.RegisterNewChange(moveAction);
    }

    /// <summary>
    /// Ordinary items pass without any destination check; collisions on disk are left to
    /// MoveAction.Prepare. Projects may go only to a solution folder or to a null destination,
    /// which MoveAction treats as the solution level.
    /// </summary>
    public bool CanMove(IProjectItem projectItem, IProjectFolder newParentItem, out string reason)
    {
      var projectItemChecked = CheckArgumentForNull(projectItem, "projectItem", out reason) &&
             CheckSolution(projectItem.GetSolution(), out reason);
      if (!projectItemChecked)
        return false;

      if (projectItem == mySolution.SolutionProject)
      {
        reason = "Move of the solution project is prohibited";
        return false;
      }

      if (projectItem == projectItem.GetProject().ProjectFile)
      {
        reason = "Move of the project file is prohibited";
        return false;
      }

      if (projectItem is IProject)
      {
        var parentItem = newParentItem as IProject;
        // The test is on newParentItem, not on the cast result, so a null destination is accepted
        // for a project.
        if (newParentItem != null)
          if (parentItem == null || parentItem.ProjectKind != ProjectKind.SOLUTION_FOLDER)
          {
            reason = "Project can be moved only to Solution Folder";
            return false;
          }
      }

      reason = string.Empty;
      return true;
    }

    public void Remove(IProjectItem projectItem)
    {
      string reason;

      if (!CanRemove(projectItem, out reason))
        throw new InvalidOperationException(reason);

      RemoveAction removeAction = CreateRemoveAction(projectItem);
      removeAction.Prepare();
      CurrentTransactionHandler.RegisterNewChange(removeAction);
    }

    /// <summary>
    /// Items with no owning project, project files and projects themselves are all refused.
    /// </summary>
    public bool CanRemove(IProjectItem projectItem, out string reason)
    {
      var projectItemChecked = CheckArgumentForNull(projectItem, "projectItem", out reason) && 
             CheckSolution(projectItem.GetSolution(), out reason);
      if (!projectItemChecked)
        return false;

      IProject project = projectItem.GetProject();
      if (project == null)
      {
        reason = "Cannot remove item without project";
        return false;
      }

      if (projectItem == project.ProjectFile)
      {
        reason = "Remove of the project file is prohibited";
        return false;
      }

      if (projectItem is IProject)
      {
        reason = "Remove of the project is prohibited";
        return false;
      }

      reason = string.Empty;
      return true;
    }

    /// <summary>
    /// Unlike the item edits, this and the other reference methods run no Can* validation before
    /// preparing the action.
    /// </summary>
    public IProjectToModuleReference AddModuleReference(IProject project, IModule referenceToAdd)
    {
      var addReferenceAction = CreateAddReferenceAction(project, referenceToAdd);
      IProjectToModuleReference result = addReferenceAction.Prepare();
      CurrentTransactionHandler.RegisterNewChange(addReferenceAction);
      return result;
    }

    public IProjectToAssemblyReference AddAssemblyReference(IProject project, FileSystemPath fullPathToReferencedLibrary)
    {
      var addReferenceAction2 = CreateAddReferenceAction2(project, fullPathToReferencedLibrary);
      IProjectToAssemblyReference result = addReferenceAction2.Prepare();
      CurrentTransactionHandler.RegisterNewChange(addReferenceAction2);
      return result;
    }

    public void RemoveModuleReference(IProjectToModuleReference referenceToRemove)
    {
      var removeReferenceAction = CreateRemoveReferenceAction(referenceToRemove);
      removeReferenceAction.Prepare();
      CurrentTransactionHandler.RegisterNewChange(removeReferenceAction);
    }

    #endregion

    protected abstract AddFileAction CreateAddFileAction(IProjectFolder parentFolder, FileSystemPath location);

    protected abstract AddFolderAction CreateAddFolderAction(IProjectFolder parentFolder, string name,
      [CanBeNull] FileSystemPath folderPath);

    protected abstract RenameAction CreateRenameAction(IProjectItem projectItem, string newName);
    protected abstract CopyAction CreateCopyAction(IProjectItem projectItem, IProjectFolder newParentItem);
    protected abstract MoveAction CreateMoveAction(IProjectItem projectItem, IProjectFolder newParentItem);
    protected abstract RemoveAction CreateRemoveAction(IProjectItem projectItem);
    protected abstract AddReferenceAction CreateAddReferenceAction(IProject project, IModule referenceToAdd);
    protected abstract AddReferenceAction2 CreateAddReferenceAction2(IProject project, FileSystemPath fullPathToReferencedLibrary);
    protected abstract RemoveReferenceAction CreateRemoveReferenceAction(IProjectToModuleReference referenceToRemove);

    /// <summary>
    /// A missing source is skipped silently. Any failure during the move is rethrown as a new
    /// exception naming both paths, with the original as inner exception.
    /// </summary>
    public static void MoveDiskEntity(FileSystemPath oldLocation, FileSystemPath newLocation)
    {
      try
      {
        if (oldLocation.Exists != FileSystemPath.Existence.Missing)
          oldLocation.Move(newLocation);
      }
      catch (Exception e)
      {
        throw new Exception(
          string.Format("Exception while moving file or folder: OldPath={0}, NewPath={1}", oldLocation.FullPath, newLocation.FullPath), e);
      }
    }

    public static void RemoveDiskEntity(FileSystemPath location)
    {
      try
      {
        // Only an existing file is deleted; a directory at this location is left in place without
        // error.
        if (location.ExistsFile)
          FileSystemPathEx.Delete(location);
      }
      catch (Exception e)
      {
        throw new Exception(
          string.Format("Exception while removing file or folder: Path={0}", location.FullPath), e);
      }
    }
  }
}
