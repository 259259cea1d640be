/*
 * Moves a project item under a new parent folder as one step of a project model transaction.
 * Prepare records the old parent and location, then moves the item in memory under the write lock.
 * It also collects every project file under the moved item, and it undoes the move and throws if
 * something already exists on disk at the new location. Rollback moves the item back to the
 * recorded parent, so it depends on Prepare having run. Commit is left to subclasses, which can
 * use OldPath and NewParentItem. AffectedProjectFiles reports the item, the projects or solution
 * involved and the moved files.
 */
using System;
using System.Collections.Generic;

using JetBrains.Application;
using JetBrains.ProjectModel.Model2.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction.Actions
{
  public abstract class MoveAction: TransactionActionBase, ITransactionAction
  {
    private readonly IProjectFolder myNewParentItem;
    private readonly IProjectItem myProjectItem;

    /// <summary>
    /// Set only by Prepare, together with myOldPath and myMovedFiles; all three stay null until
    /// Prepare runs.
    /// </summary>
    private IProjectFolder myOldParentItem;
    private FileSystemPath myOldPath;
    private IEnumerable<IProjectFile> myMovedFiles;

    protected MoveAction(IProjectItem projectItem, IProjectFolder newParentItem, IShellLocks locks)
        : base(locks)
    {
      myProjectItem = projectItem;
      myNewParentItem = newParentItem;
    }

    public IProjectItem ProjectItem
    {
      get { return myProjectItem; }
    }

    public IEnumerable<IProjectFile> MovedFiles
    {
      get { return myMovedFiles; }
    }

    protected IProjectFolder NewParentItem
    {
      get { return myNewParentItem; }
    }

    protected IProjectFolder OldParentItem
    {
      get { return myOldParentItem; }
    }

    protected FileSystemPath OldPath
    {
      get { return myOldPath; }
    }

    public IEnumerable<IProjectFile> AffectedProjectFiles
    {
      get
      {
        // The "as" cast yields null when the moved item is a folder or project rather than a file.
        yield return myProjectItem as IProjectFile;
        yield return GetAffectedProject(myProjectItem);

        // A null destination means the item goes to the solution level, so the solution is
        // reported instead of a target project.
        if (myNewParentItem == null)
          yield return GetAffectedSolution(myProjectItem);
        else
          yield return GetAffectedProject(myNewParentItem);

        // Enumeration reaching this point before Prepare has run fails, because myMovedFiles is
        // assigned only in Prepare.
        foreach (var projectFile in myMovedFiles)
          yield return projectFile;
      }
    }

    public void Rollback()
    {
      ((ProjectItemBase) myProjectItem).DoMove(myOldParentItem);
    }

    public void Prepare()
    {
      myOldParentItem = myProjectItem.ParentFolder;
      myOldPath = myProjectItem.Location;

      using (Locks.UsingWriteLock())
      {
        ((ProjectItemBase) myProjectItem).DoMove(myNewParentItem);
        // The visitor runs after the move, so the collected files are those now under the new
        // parent.
        var visitor = new MyCollectProjectFilesVisitor();
        myProjectItem.Accept(visitor);
        myMovedFiles = visitor.Files;

        // The disk collision check runs only when the move changed the location; a move that keeps
        // the same path skips it.
        if (myProjectItem.Location != myOldPath)
        {
          if (myProjectItem.Location.ExistsFile || myProjectItem.Location.ExistsDirectory)
          {
            ((ProjectItemBase) myProjectItem).DoMove(myOldParentItem);
            throw new Exception(string.Format("Item {0} already exists at new location", myProjectItem.Name));
          }
        }
      }
    }

    public abstract void Commit();

    /// <summary>
    /// Collects every project file reached by the recursive visit, including the visited item
    /// itself when it is a file.
    /// </summary>
    private class MyCollectProjectFilesVisitor: RecursiveProjectVisitor
    {
      private readonly List<IProjectFile> myFiles = new List<IProjectFile>();

      public IEnumerable<IProjectFile> Files
      {
        get { return myFiles; }
      }

      public override void VisitProjectFile(IProjectFile projectFile)
      {
        myFiles.Add(projectFile);
      }
    }
  }
}
