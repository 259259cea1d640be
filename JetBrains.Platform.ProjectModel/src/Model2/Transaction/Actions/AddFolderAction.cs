/*
 * Base for a transaction step that adds a subfolder under a project folder. Prepare creates the
 * directory on disk if it is absent and then the in-memory folder item; Commit is left to
 * subclasses, and Rollback undoes both. Prepare must run before Rollback or AffectedProjectFiles,
 * because both read the folder and path that Prepare records.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction.Actions
{
  public abstract class AddFolderAction : TransactionActionBase, ITransactionAction
  {
    private readonly string myName;
    private readonly FileSystemPath myFolderPath;
    private readonly IProjectFolder myParentFolder;
    private FileSystemPath myAddedFolderPath;
    private IProjectFolder myAddedProjectFolder;
    /// <summary>
    /// Set only when Prepare itself created the directory, so Rollback never deletes a directory
    /// that already existed.
    /// </summary>
    private bool myDirectoryWasCreated;

    protected AddFolderAction(IProjectFolder parentFolder, string name, FileSystemPath folderPath, IShellLocks locks)
      : base(locks)
    {
      myParentFolder = parentFolder;
      myName = name;
      myFolderPath = folderPath;
    }

    public FileSystemPath AddedFolderPath
    {
      get { return myAddedFolderPath; }
    }

    protected IProjectFolder AddedProjectFolder
    {
      get { return myAddedProjectFolder; }
    }

    protected IProjectFolder ParentFolder
    {
      get { return myParentFolder; }
    }

    protected string Name
    {
      get { return myName; }
    }

    #region ITransactionAction members

    public IEnumerable<IProjectFile> AffectedProjectFiles
    {
      get { yield return GetAffectedProject(myAddedProjectFolder); }
    }

    public abstract void Commit();

    public void Rollback()
    {
      // Deletion is non-recursive. Any exception is logged and swallowed so that the in-memory
      // folder below is still removed.
      try
      {
        if (myDirectoryWasCreated)
          myAddedFolderPath.DeleteDirectoryNonRecursive();
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }

      ((ProjectItemBase)myAddedProjectFolder).DoRemove();
    }

    #endregion
    
    #region Public methods
    
    public IProjectFolder Prepare()
    {
      // An explicit folder path wins; otherwise the path is the parent's location plus the name.
      // For example, a parent at C:\P with name "Sub" gives C:\P\Sub.
      myAddedFolderPath = myFolderPath ?? myParentFolder.Location.Combine(myName);

      using (Locks.UsingWriteLock())
      {
        if (!myAddedFolderPath.ExistsDirectory)
        {
          myAddedFolderPath.CreateDirectory();
          myDirectoryWasCreated = true;
        }

        myAddedProjectFolder = ((ProjectFolderImpl)myParentFolder).DoCreateFolder(new ProjectFolderPath(myName, myFolderPath));
      }

      return myAddedProjectFolder;
    }

    #endregion
  }
}
