/*
 * Base transaction action that renames a project item. When the item is a project, it also renames
 * the project's file to the new name plus that file's current extension. Prepare records the old
 * name and location and then renames under a write lock. Rollback restores the old name the same
 * way, and subclasses supply Commit.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction.Actions {
  public abstract class RenameAction : TransactionActionBase, ITransactionAction {
    readonly string myNewName;
    readonly IProjectItem myProjectItem;

    FileSystemPath myOldLocation;
    string myOldName;

    public abstract void Commit();

    protected RenameAction(IProjectItem projectItem, string newName, IShellLocks locks):base(locks) {
      myProjectItem = projectItem;
      myNewName = newName;
    }

    protected FileSystemPath OldLocation {
      get { return myOldLocation; }
    }

    protected string OldName {
      get { return myOldName; }
    }

    protected IProjectItem ProjectItem {
      get { return myProjectItem; }
    }

    protected string NewName {
      get { return myNewName; }
    }

    public IEnumerable<IProjectFile> AffectedProjectFiles {
      get {
        // For a project, what GetAffectedSolution returns comes first in the sequence.
        if (myProjectItem is IProject) {
          yield return GetAffectedSolution(myProjectItem);
        }

        //main project file
        yield return myProjectItem as IProjectFile;

        //project needed.
        yield return GetAffectedProject(myProjectItem);
      }
    }

    #region ITransactinAction members
    
    public void Rollback() {
      ((ProjectItemBase)myProjectItem).DoRename(myOldName);
      var project = myProjectItem as IProject;
      var projectFile = project != null ? project.ProjectFile : null;
      if (projectFile != null) {
        var location = projectFile.Location;
        ((ProjectItemBase)projectFile).DoRename(myOldName + location.ExtensionWithDot);
      }
    }

    public void Prepare() {
      // Saved before renaming so that Rollback can restore them.
      myOldName = myProjectItem.Name;
      myOldLocation = myProjectItem.Location;
      using(Locks.UsingWriteLock())
      {
        ((ProjectItemBase) myProjectItem).DoRename(myNewName);
        var project = myProjectItem as IProject;
        var projectFile = project != null ? project.ProjectFile : null;
        if (projectFile != null)
          ((ProjectItemBase) projectFile).DoRename(myNewName + projectFile.Location.ExtensionWithDot);
      }
    }


    #endregion
  }
}
