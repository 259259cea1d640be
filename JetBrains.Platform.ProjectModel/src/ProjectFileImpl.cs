/*
 * Represents a physical file inside a project folder and tracks how its disk content relates to
 * the in-memory copy. Location and language type live in per-item caches, and disk metadata lives
 * in a CachedFileSystemData that is created lazily from Location and refreshed when a file system
 * change is applied. Three integer stamps record the in-memory version, the external version and
 * the point where the two were last reconciled; opening the file, closing a write stream and a
 * detected timestamp change move them. Renames and external changes post ProjectModelChange deltas
 * to the solution's batch change manager. The file's path and properties can also be written to
 * and read back from a binary project cache.
 */
#region Using Directives

using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.MSBuild;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

#endregion

namespace JetBrains.ProjectModel
{
  public sealed class ProjectFileImpl : ProjectItemBase, IProjectFile
  {
    #region Constructors

    /// <summary>
    /// Unlike the overload below, this one builds the ProjectFilePath from a file system path and
    /// also hands that path to the location cache.
    /// </summary>
    public ProjectFileImpl(FileSystemPath path, [NotNull] ProjectFolderImpl parentItem)
      : base(parentItem)
    {
      Path = ProjectFilePath.Create(path, parentItem);
      myProjectFileType = new CachedProjectItemValue<IProjectFile, ProjectFileType>((SolutionElement) parentItem.GetSolution(), this,
        GetProjectFileType);
      myCachedLocation = new CachedProjectItemValue<ProjectFileImpl, FileSystemPath>((SolutionElement) parentItem.GetSolution(), this,
        GetCachedLocation, path);
    }

    public ProjectFileImpl(ProjectFilePath path, [NotNull] ProjectFolderImpl parentItem)
      : base(parentItem)
    {
      Path = path;
      myProjectFileType = new CachedProjectItemValue<IProjectFile, ProjectFileType>((SolutionElement) parentItem.GetSolution(), this,
        GetProjectFileType);
      myCachedLocation = new CachedProjectItemValue<ProjectFileImpl, FileSystemPath>((SolutionElement) parentItem.GetSolution(), this,
        GetCachedLocation);
    }

    #endregion

    #region Private fields

    /// <summary>
    /// Null until CachedFileSystemData is first read; after that the field keeps the same instance,
    /// which ApplyFileSystemChange refreshes in place.
    /// </summary>
    [CanBeNull] private CachedFileSystemData myCachedFileSystemData;
    private int myLastReconciliationStamp;

    #endregion

    #region IProjectFile Members

    /// <summary>
    /// This is double-checked creation. The unlocked test keeps later reads cheap, and the second
    /// test inside the lock stops two threads from both building the data. The memory barrier makes
    /// the constructed object fully visible before its reference reaches threads that skip the
    /// lock.
    /// </summary>
    public CachedFileSystemData CachedFileSystemData
    {
      get
      {
        if (myCachedFileSystemData == null)
        {
          lock (this)
          {
            if (myCachedFileSystemData == null)
            {
              CachedFileSystemData temp = new CachedFileSystemData(Location);
              Thread.MemoryBarrier();
              myCachedFileSystemData = temp;
            }
          }
        }
        return myCachedFileSystemData;
      }
    }

    public int LastInMemoryModificationStamp { get; set; }
    /// <summary>
    /// Starts at a value taken from TimeStamp; OnOpen copies it into the in-memory and
    /// reconciliation stamps.
    /// </summary>
    private int myLastExternalModificationStamp = TimeStamp.NextValue;

    public ProjectFilePath Path { get; private set; }

    public override void OnOpen()
    {
      base.OnOpen();
      MarkReconciledWithExternalVersion();
    }

    public override string Name
    {
      get { return Path.FileShortName; }
    }

    public override FileSystemPath Location
    {
      get { return myCachedLocation.GetValue(); }
    }

    public override ProjectItemKind Kind
    {
      get { return ProjectItemKind.PHYSICAL_FILE; }
    }

    protected override void DoMoveImpl(IProjectFolder newParentItem)
    {
      base.DoMoveImpl(newParentItem);
      // Location is read after the base move has run, and the path is rebuilt from it against the
      // new parent folder.
      Path = ProjectFilePath.Create(Location, newParentItem);
    }

    public override void DoRename(string newName)
    {
      using (Locks.UsingWriteLock())
      {
        FileSystemPath newFileLocation = Location.Directory.Combine(newName);
        string oldName = Path.FileShortName;
        // The moved-out delta is built before anything changes, so it describes the file under its
        // old path and name.
        ProjectModelChange deltaForOldFile = GetChangeDelta(ProjectModelChangeType.MOVED_OUT).Propagate();

        UnadviseFileSystemChanges();
        SolutionElement solutionElement = (SolutionElement) GetSolution();
        // The item leaves the solution structure while Path still holds the old name and is put
        // back after the new one is set. File watching is dropped and re-advised around the same
        // step.
        solutionElement.Structure.OnProjectItemRemoved(this);
        Path = ProjectFilePath.Create(newFileLocation, ParentFolder);
        IncrementPathsCacheState();
        solutionElement.Structure.OnProjectItemAdded(this);
        AdviseFileSystemChanges();
        if (myParentFolder != null)
          myParentFolder.OnSubItemMoved(this, oldName);
        // The old-path delta is posted first, and the moved-in delta is built only after the path
        // has changed, so the pair reads as a move from the old name to the new one.
        ProjectModelChangeUtil.OnChange(solutionElement.BatchChangeManager, deltaForOldFile);
        ProjectModelChange deltaForNewFile = GetChangeDelta(ProjectModelChangeType.MOVED_IN);
        ProjectModelChangeUtil.OnChange(solutionElement.BatchChangeManager, deltaForNewFile);
      }
    }

    public override bool IsLinked
    {
      get { return Path.IsLinked; }
    }

    /// <summary>
    /// Only linked files, the solution file and files sitting directly under a miscellaneous-files
    /// project watch the file system themselves; any other file returns without advising.
    /// </summary>
    protected override void AdviseFileSystemChanges()
    {
      if (IsLinked || IsSolutionFile)
      {
        DoAdviseFileSystemChanges();
        return;
      }
      IProject myProject = myParentFolder as IProject;
      if (myProject != null && myProject.ProjectKind == ProjectKind.MISC_FILES_PROJECT)
      {
        DoAdviseFileSystemChanges();
      }
    }

    private bool IsSolutionFile
    {
      get
      {
        ISolution solution = GetSolution();
        return solution.SolutionFile == this;
      }
    }

    public ProjectFileType LanguageType
    {
      get { return myProjectFileType.GetValue(); }
    }

    public int LastExternalModificationStamp
    {
      get { return myLastExternalModificationStamp; }
    }

    public DateTime LastWriteTimeUtc
    {
      get { return CachedFileSystemData.LastWriteTimeUtc; }
    }

    public bool IsFileSystemReadonly
    {
      get { return (CachedFileSystemData.FileAttributes & FileAttributes.ReadOnly) == FileAttributes.ReadOnly; }
    }

    public bool IsMissing
    {
      get { return !CachedFileSystemData.FileExists; }
    }

    public void MarkReconciledWithInMemoryVersion()
    {
      // Example: with in-memory stamp 7, external 5 and reconciliation 5, this sets external and
      // reconciliation to 7, so neither HasChanged property reports a change afterwards.
      myLastReconciliationStamp = myLastExternalModificationStamp = LastInMemoryModificationStamp;
    }

    public void MarkReconciledWithExternalVersion()
    {
      // This mirrors the method above: the external stamp wins and is copied into both the
      // in-memory and the reconciliation stamps.
      myLastReconciliationStamp = LastInMemoryModificationStamp = LastExternalModificationStamp;
    }

    public bool HasChangedExternallySinceLastReconciliation
    {
      get { return LastExternalModificationStamp != myLastReconciliationStamp; }
    }

    public bool HasChangedInMemorySinceLastReconciliation
    {
      get { return LastInMemoryModificationStamp != myLastReconciliationStamp; }
    }

    /// <summary>
    /// The FileMode.Create stream replaces any existing content. If FileStream rejects the location
    /// with an ArgumentException, the exception is logged and null is returned.
    /// </summary>
    public Stream CreateWriteStream()
    {
      try
      {
        return new MyStream(this);
      }
      catch (ArgumentException exception)
      {
        Logger.LogExceptionSilently(exception);
        return null;
      }
    }

    public IProjectFileProperties GetProperties()
    {
      // Properties are created on first request, unless ReadProjectFile has already filled the
      // field from the binary cache.
      return myProjectFileProperties ?? (myProjectFileProperties = new ProjectFileProperties(this));
    }

    public void WriteProjectFile(BinaryWriter writer, ProjectSerializationIndex index, FileSystemPath baseLocation)
    {
      Path.WriteProjectItemPath(writer, baseLocation);
      ((ProjectFileProperties) GetProperties()).WriteProjectFileProperties(writer);
    }

    public IProjectFile GetDependsUponFile()
    {
      string itemName = GetProperties().DependsUponItemName;
      if (string.IsNullOrEmpty(itemName)) // to resolve 'Form.Designer.cs' 
        return null;
      if (myParentFolder == null)
        return null;
      // The DependsUpon name is resolved only among siblings in the same parent folder; a matching
      // sub-item that is not a file also gives null.
      return myParentFolder.GetSubItem(itemName) as IProjectFile;
    }

    public ICollection<IProjectFile> GetDependentFiles()
    {
      if (myParentFolder == null)
        return EmptyList<IProjectFile>.InstanceList;
      // The parent folder's cache maps each file to the files that depend on it, so this file is
      // the lookup key.
      return myParentFolder.DependentFilesCache.GetValue()[this];
    }

    #endregion

    /// <summary>
    /// Reads in the same order that WriteProjectFile writes: path first, then properties.
    /// </summary>
    public static ProjectFileImpl ReadProjectFile(BinaryReader reader, ProjectFolderImpl projectFolder,
      FileSystemPath baseLocation)
    {
      ProjectFilePath path = ProjectFilePath.ReadProjectItemPath(reader, baseLocation);
      
      ProjectFileImpl item = new ProjectFileImpl(path, projectFolder);

      // reading properties needs solution to be initialized, all objects created
      // also solution lock should be held -- to prevent add/remove during read
      item.myProjectFileProperties = ProjectFileProperties.ReadProjectFileProperties(reader, item);

      projectFolder.AddSubItem(item);
      
      // if we after loading project folder not add to parent folder - we will never read it from file,
      // so project changes will not be written
      IProject project = projectFolder.GetProject();
      if (project.ProjectFileLocation == item.Location && project is ProjectImpl)
        ((ProjectImpl) project).ProjectFile = item;

      return item;
    }

    public override void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProjectFile(this);
    }

    #region Apply file system changes

    /// <summary>
    /// Handles this file's share of a file system change. The file adds itself to visited,
    /// refreshes its disk metadata and posts one external change delta, unless the notice is a
    /// plain change in which nothing was detected.
    /// </summary>
    internal override void ApplyFileSystemChange(FileSystemChangeDelta rootDelta, FileSystemChangeDelta delta,
      JetHashSet<ProjectItemBase> visited)
    {
      Logger.LogMessage(LoggingLevel.VERBOSE, "ProjectFileImpl.ApplyFileSystemChange: file:{0}, delta:{1}",
        GetPresentableProjectPath(), delta);
      visited.Add(this);
      
      // Location and parent are captured before any state changes, so the posted delta describes
      // the file as it was when the change arrived.
      FileSystemPath fileLocation = Location;
      IProjectFolder fileParentFolder = ParentFolder;

      ExternalChangeType externalChangeType = CachedFileSystemData.Refresh(Location);
      // Only a detected timestamp difference replaces the external stamp with a new TimeStamp
      // value; other detected differences leave it as it is.
      if ((externalChangeType & ExternalChangeType.TIMESTAMP) == ExternalChangeType.TIMESTAMP)
        myLastExternalModificationStamp = TimeStamp.NextValue;

      ProjectModelChangeType projectChangeType;
      switch (delta.ChangeType)
      {
        case FileSystemChangeType.CHANGED:
        case FileSystemChangeType.UNKNOWN:
          // A plain or unknown change notice for which Refresh found no difference is dropped
          // without posting anything, whereas added, deleted and renamed notices are always
          // reported.
          if (externalChangeType == ExternalChangeType.NONE)
            return;
          projectChangeType = ProjectModelChangeType.EXTERNAL_CHANGE;
          break;
        case FileSystemChangeType.ADDED:
        case FileSystemChangeType.DELETED:
        case FileSystemChangeType.RENAMED:
          projectChangeType = ProjectModelChangeType.EXTERNAL_CHANGE;
          break;
        default:
          // An unexpected change type is logged as a failure but still posted, with the UNKNOWN
          // model change type.
          Logger.Fail("Unknown FileSystemChangeType: {0}", delta.ChangeType);
          projectChangeType = ProjectModelChangeType.UNKNOWN;
          break;
      }

      ProjectModelChange fileChange = new ProjectItemChange(ProjectModelChange.EMPTY_DELTAS, this, fileParentFolder,
        projectChangeType, fileLocation, externalChangeType, GetPersistentID()).Propagate();
      if (projectChangeType == ProjectModelChangeType.REMOVED)
        RemoveInternal();

      // post change to the map of current transaction
      ISolution solution = GetSolution();
      ProjectModelChangeUtil.OnChange(solution.BatchChangeManager, fileChange);
      if (projectChangeType == ProjectModelChangeType.MOVED_OUT)
      {
        ProjectItemChange fileChange2 = new ProjectItemChange(ProjectModelChange.EMPTY_DELTAS, this, ParentFolder,
          ProjectModelChangeType.MOVED_IN, Location, GetPersistentID());
        ProjectModelChangeUtil.OnChange(solution.BatchChangeManager, fileChange2);
      }
    }

    #endregion

    public Stream CreateReadStream()
    {
      // An empty location has no file to open, so null is returned before any I/O.
      if (Location.IsEmpty)
        return null;

      try
      {
        // Access errors, missing paths, other I/O errors and unsupported paths are all reported as
        // null rather than thrown, so callers must check the result.
        return Location.OpenFileForReading();
      }
      catch (UnauthorizedAccessException)
      {
        return null;
      }
      catch (DirectoryNotFoundException)
      {
        return null;
      }
      catch (FileNotFoundException)
      {
        return null;
      }
      catch (IOException)
      {
        return null;
      }
      catch (NotSupportedException)
      {
        return null;
      }
    }

    public override string ToString()
    {
      // Linked files show their name before the path, as in ProjectFileImpl(Path : a.cs (path)),
      // while other files show only the path.
      return GetType().Name + "(Path : " + (Path.IsLinked
                                              ? string.Format("{0} ({1})", Name, GetRelativeForToString())
                                              : GetRelativeForToString()) + ")";
    }

    private string GetRelativeForToString()
    {
      // The path is shown relative to the parent folder's location when there is a parent;
      // otherwise it is shown in full.
      if (ParentFolder != null)
        return Path.GetFullPath(this).ConvertToRelativePath(ParentFolder.Location).FullPath;
      return Path.GetFullPath(this).FullPath;
    }

    #region Fields

    private readonly CachedProjectItemValue<IProjectFile, ProjectFileType> myProjectFileType;
    private readonly CachedProjectItemValue<ProjectFileImpl, FileSystemPath> myCachedLocation;
    private ProjectFileProperties myProjectFileProperties;

    #endregion

    #region Nested Types

    /// <summary>
    /// Closing the stream marks the file as reconciled with its in-memory version, so the content
    /// just written from memory counts as the reconciled state.
    /// </summary>
    private sealed class MyStream : FileStream
    {
      private readonly ProjectFileImpl myFile;

      public MyStream(ProjectFileImpl file)
        : base(file.Location.FullPath, FileMode.Create)
      {
        myFile = file;
      }

      public override void Close()
      {
        base.Close();
        myFile.MarkReconciledWithInMemoryVersion();
      }
    }

    #endregion

    #region Statics

    /// <summary>
    /// The language type is looked up in the ProjectFileExtensions registry by extension including
    /// the dot, such as .cs.
    /// </summary>
    private static readonly Func<IProjectFile, ProjectFileType> GetProjectFileType =
      item => ProjectFileExtensions.Instance.GetFileType(item.Location.ExtensionWithDot);

    /// <summary>
    /// Location is the full path that this item's ProjectFilePath resolves to.
    /// </summary>
    private static readonly Func<ProjectFileImpl, FileSystemPath> GetCachedLocation =
      impl => impl.Path.GetFullPath(impl);

    #endregion
  }
}
