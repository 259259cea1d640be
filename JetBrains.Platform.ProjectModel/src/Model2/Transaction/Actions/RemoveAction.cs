/*
 * Base transaction action that removes a project item, together with the files that depend on it,
 * from the in-memory project model and can put them back. Prepare captures the solution, project,
 * parent folder, location and dependent files. It then detaches the item and its dependents under
 * a write lock inside a batch-change scope. Rollback reattaches them to the saved parent folder
 * and reports each as added. Subclasses supply Commit; the protected properties expose state that
 * Prepare saved, so they are unset until Prepare has run.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction.Actions {
  public abstract class RemoveAction : TransactionActionBase, ITransactionAction {
    readonly IProjectItem myProjectItem;
    /// <summary>
    /// Null until Prepare, which sets it to an empty list for non-file items. AllRemovedFiles and
    /// Rollback enumerate it, so both need Prepare first.
    /// </summary>
    ICollection<IProjectFile> myDependentFiles;

    FileSystemPath myLocation;
    IProjectFolder myParentFolder;
    IProject myProject;
    ISolution mySolution;

    public abstract void Commit();

    protected RemoveAction(IProjectItem projectItem, IShellLocks locks)
      : base(locks) {
      myProjectItem = projectItem;
    }

    protected ISolution Solution {
      get { return mySolution; }
    }

    /// <summary>
    /// Builds a new list on each call: dependents first, then the item itself if it is a file. For
    /// a folder this list is empty.
    /// </summary>
    public IList<IProjectFile> AllRemovedFiles {
      get {
        var result = new List<IProjectFile>();
        result.AddRange(myDependentFiles);
        var iffix = myProjectItem as IProjectFile;
        if (iffix != null)
          result.Add(iffix);
        return result;
      }
    }

    protected IEnumerable<IProjectFile> DependentFiles {
      get { return myDependentFiles; }
    }

    public IProjectItem ProjectItem {
      get { return myProjectItem; }
    }

    protected IProject Project {
      get { return myProject; }
    }

    protected IProjectFolder ParentFolder {
      get { return myParentFolder; }
    }

    protected FileSystemPath Location {
      get { return myLocation; }
    }

    public IEnumerable<IProjectFile> AffectedProjectFiles {
      get {
        // Yields whatever GetAffectedProject returns for the item, then the item cast to
        // IProjectFile. The cast is null for folders and other non-file items, so the sequence can
        // contain null.
        yield return GetAffectedProject(myProjectItem);

        yield return myProjectItem as IProjectFile;
      }
    }


    #region ITransactinAction members

    public void Rollback() {
      // Uses the solution and parent folder saved by Prepare. The batch scope groups the ADDED
      // notifications raised below.
      using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance)) {
        ((ProjectItemBase)myProjectItem).myParentFolder = (ProjectFolderImpl)myParentFolder;
        ((ProjectFolderImpl)myParentFolder).AddSubItem((ProjectItemBase)myProjectItem);
        ProjectModelChangeUtil.OnChange(mySolution.BatchChangeManager, ((ProjectItemBase)myProjectItem).GetChangeDelta( ProjectModelChangeType.ADDED));

        //restore dependent files
        foreach (var file in myDependentFiles) {
          ((ProjectItemBase)file).myParentFolder = (ProjectFolderImpl)myParentFolder;
          ((ProjectFolderImpl)myParentFolder).AddSubItem((ProjectItemBase)file);
          ProjectModelChangeUtil.OnChange(mySolution.BatchChangeManager, ((ProjectItemBase)file).GetChangeDelta( ProjectModelChangeType.ADDED));
          // Re-links each restored dependent to the item by its current name.
          DependsUponRelationship.SetDependsUponFile(file, myProjectItem.Name, true);
        }
      }
    }

    public virtual void Prepare() {
      mySolution = myProjectItem.GetSolution();
      var projectFile = myProjectItem as IProjectFile;
      // The empty default lets later loops run when the item is not a file.
      myDependentFiles = EmptyList<IProjectFile>.InstanceList;
      if (projectFile != null) {
        myDependentFiles = projectFile.GetDependentFiles();
      }
      myProject = myProjectItem.GetProject();
      myParentFolder = myProjectItem.ParentFolder;
      myLocation = myProjectItem.Location;

      // All state is captured above before any DoRemove, so Rollback still has the parent and
      // dependents after they are detached.
      using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance)) {
        using (Locks.UsingWriteLock())
        {
          ((ProjectItemBase)myProjectItem).DoRemove();

          // Dependents are detached after the main item, under the same lock.
          foreach (var file in myDependentFiles)
            ((ProjectItemBase)file).DoRemove();
        }
      }
    }

    #endregion
  }
}
