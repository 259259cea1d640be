/*
 * Base for a transaction step that adds one file to a project folder. Prepare creates the file
 * under the write lock and sets its build action to compile. Rollback removes that file again, and
 * subclasses supply Commit. Until Prepare runs, AddedFile is null.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction.Actions
{
  public abstract class AddFileAction : TransactionActionBase, ITransactionAction
  {
    [NotNull]
    readonly FileSystemPath myLocation;

    [NotNull]
    readonly IProjectFolder myParentFolder;

    IProjectFile myAddedFile;

    protected AddFileAction([NotNull] IProjectFolder parentFolder, [NotNull] FileSystemPath location, IShellLocks locks)
      : base(locks)
    {
      myParentFolder = parentFolder;
      // A relative location is combined with the parent folder's location, so a bare name lands
      // inside that folder; an absolute location is used unchanged.
      if (!location.IsAbsolute)
        myLocation = parentFolder.Location.Combine(location);
      else
        myLocation = location;
    }

    protected IProjectFolder ParentFolder
    {
      get { return myParentFolder; }
    }

    protected FileSystemPath Location
    {
      get { return myLocation; }
    }

    public IProjectFile AddedFile
    {
      get
      {
        return myAddedFile;
      }
    }

    public IEnumerable<IProjectFile> AffectedProjectFiles
    {
      get
      {
        // Yields the new file itself, then whatever GetAffectedProject returns for it.
        yield return myAddedFile;
        yield return GetAffectedProject(myAddedFile);
      }
    }

    #region Implementation of ITransactionAction

    public abstract void Commit();

    public void Rollback()
    {
      ((ProjectItemBase)myAddedFile).DoRemove();
    }

    [NotNull]
    public IProjectFile Prepare()
    {
      using (Locks.UsingWriteLock())
      {
        myAddedFile = ((ProjectFolderImpl)myParentFolder).DoCreateFile(myLocation);
        myAddedFile.GetProperties().BuildAction = BuildAction.COMPILE;
      }
      return myAddedFile;
    }

    #endregion
  }
}
