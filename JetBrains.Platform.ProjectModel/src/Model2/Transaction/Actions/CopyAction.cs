/*
 * Base for a transaction step that copies a project item, either a file or a whole folder tree,
 * under a new parent folder. Prepare walks the source with a recursive visitor under the write
 * lock. The visitor recreates each folder and file in the matching new folder and keeps each
 * file's build action. It lets the subclass copy content through CopyDocument and records every
 * created item in creation order. Rollback removes those items newest first, and subclasses supply
 * Commit.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Model2.Transaction.Actions
{
  public abstract class CopyAction : TransactionActionBase, ITransactionAction
  {
    [NotNull]
    readonly IProjectItem myProjectItem;

    [NotNull]
    readonly FileSystemPath mySourceLocation;

    [NotNull]
    readonly IProject mySourceProject;

    [CanBeNull]
    readonly IProjectFolder myNewParentItem;

    [NotNull]
    ICollection<IProjectItem> myCreatedItems = EmptyList<IProjectItem>.InstanceList;

    protected CopyAction([NotNull] IProjectItem projectItem, [CanBeNull] IProjectFolder newParentItem, IShellLocks locks)
      : base(locks)
    {
      myProjectItem = projectItem;
      mySourceLocation = myProjectItem.Location;
      mySourceProject = myProjectItem.GetProject();
      myNewParentItem = newParentItem;
    }

    protected FileSystemPath SourceLocation
    {
      get { return mySourceLocation; }
    }

    protected IProject SourceProject
    {
      get { return mySourceProject; }
    }

    public IProjectItem SourceItem
    {
      get { return myProjectItem; }
    }

    protected IProjectFolder NewParentItem
    {
      get { return myNewParentItem; }
    }

    public ICollection<IProjectItem> CreatedItems
    {
      get { return myCreatedItems; }
    }

    public IEnumerable<IProjectFile> AffectedProjectFiles
    {
      get
      {
        // With no new parent, the result of GetAffectedSolution for the source item is reported;
        // otherwise GetAffectedProject of the target folder. After that, each created file, but no
        // folder, is yielded.
        if (myNewParentItem == null)
          yield return GetAffectedSolution(myProjectItem);
        else
          yield return GetAffectedProject(myNewParentItem);
        foreach (IProjectFile item in myCreatedItems.OfType<IProjectFile>())
          yield return item;
      }
    }

    #region Implementation of ITransactionAction

    public abstract void Commit();

    public void Rollback()
    {
      // Reverse order removes files before the folders that hold them, because a folder is created
      // and listed before any of its contents.
      foreach (IProjectItem item in myCreatedItems.Reverse())
      {
        ((ProjectItemBase)item).DoRemove();
      }
    }

    public IProjectItem Prepare()
    {
      IProjectItem result;
      using (Locks.UsingWriteLock())
      {
        // The visitor maps the source item's own parent folder to the target folder, so the
        // top-level copy lands directly in myNewParentItem.
        var ncv = new MyCopyVisitor((ProjectFolderImpl)myNewParentItem, myProjectItem.ParentFolder, this);
        myProjectItem.Accept(ncv);
        myCreatedItems = ncv.CreatedItems;
        // The first created item is the copy of the source item itself, because the visitor
        // creates it before visiting any child.
        result = myCreatedItems.First();
      }
      return result;
    }

    #endregion

    protected abstract void CopyDocument(IProjectFile oldProjectFile, IProjectFile newProjectFile);

    #region RecursiveProjectVisitor

    class MyCopyVisitor : RecursiveProjectVisitor
    {
      [NotNull]
      readonly CopyAction myCopyAction;

      [NotNull]
      readonly List<IProjectItem> myCreatedItems = new List<IProjectItem>();

      /// <summary>
      /// Maps each source folder to its copy, seeded with the source item's parent mapped to the
      /// target. Looking up a child's ParentFolder works because a folder is added here before its
      /// children are visited.
      /// </summary>
      [NotNull]
      readonly Dictionary<IProjectFolder, ProjectFolderImpl> myOldToNewMap = new Dictionary<IProjectFolder, ProjectFolderImpl>();

      public MyCopyVisitor(ProjectFolderImpl newParentFolder, IProjectFolder oldParentFolder, CopyAction copyAction)
      {
        myCopyAction = copyAction;
        myOldToNewMap.Add(oldParentFolder, newParentFolder);
      }

      [NotNull]
      public List<IProjectItem> CreatedItems
      {
        get { return myCreatedItems; }
      }

      public override void VisitProjectFolder(IProjectFolder projectFolder)
      {
        ProjectFolderImpl targetFolder = myOldToNewMap[projectFolder.ParentFolder];
        var newFolder = (ProjectFolderImpl)targetFolder.DoCreateFolder(projectFolder.Path);
        myCreatedItems.Add(newFolder);
        myOldToNewMap.Add(projectFolder, newFolder);
        base.VisitProjectFolder(projectFolder);
      }

      public override void VisitProjectFile(IProjectFile projectFile)
      {
        // Within a copied folder, a dependent file is copied with the file it depends upon.
        if (projectFile != myCopyAction.SourceItem && projectFile.GetDependsUponFile() != null)
          return;
        // A file reaching this point is either the source item or independent of other files. Its
        // dependents are then copied into the same target folder and relinked to the new file's
        // name.
        ProjectFolderImpl targetFolder = myOldToNewMap[projectFile.ParentFolder];
        var newFile = CreateFileCopy(projectFile, targetFolder);

        ICollection<IProjectFile> dependentFiles = projectFile.GetDependentFiles();
        foreach (IProjectFile dependentFile in dependentFiles)
        {
          var newDependentFile = CreateFileCopy(dependentFile, targetFolder);
          DependsUponRelationship.SetDependsUponFile(newDependentFile, newFile.Name, true);
        }
      }

      [NotNull]
      IProjectFile CreateFileCopy([NotNull] IProjectFile projectFile, [NotNull] ProjectFolderImpl targetFolder)
      {
        IProjectFile newProjectFile = targetFolder.DoCreateFile(GetNewFileLocation(projectFile, targetFolder));
        newProjectFile.GetProperties().BuildAction = projectFile.GetProperties().BuildAction;
        myCreatedItems.Add(newProjectFile);
        myCopyAction.CopyDocument(projectFile, newProjectFile);
        return newProjectFile;
      }

      static FileSystemPath GetNewFileLocation([NotNull] IProjectFile projectFile, [NotNull] ProjectFolderImpl newParentFolder)
      {
        ProjectFilePath path = ((ProjectFileImpl)projectFile).Path;
        // A linked file keeps pointing at its original full path. Any other file gets its short
        // name placed in the new folder: a file A.cs copied into folder X gets X's location
        // combined with A.cs.
        if (path.IsLinked)
          return path.GetFullPath(projectFile);
        return newParentFolder.Location.Combine(path.FileShortName);
      }
    }

    #endregion
  }
}
