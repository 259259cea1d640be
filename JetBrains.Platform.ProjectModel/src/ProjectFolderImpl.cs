/*
 * Models one folder in the project tree. It keeps an ordered child list and a case-insensitive
 * name index, and AddSubItem, RemoveSubItem and OnSubItemMoved keep the two in step under the
 * write lock while telling the solution structure. Each add or remove increments
 * SubItemsStateTimestamp, which the dependent-files cache is given as its state stamp. Children
 * arrive by explicit creation (DoCreateFile/DoCreateFolder, which open them and publish ADDED when
 * the project is open), by scanning file sets on disk, or by reading a binary stream that mirrors
 * WriteProjectFolderProperties. Renames, change deltas and file-system changes all walk this same
 * hierarchy.
 */
using System;
using System.IO;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Util.Collections;
using JetBrains.Application;
using JetBrains.Application.Progress;

namespace JetBrains.ProjectModel
{
  public class ProjectFolderImpl : ProjectItemBase, IProjectFolder
  {
    readonly ProjectItemKind myKind;
    /// <summary>
    /// Several children may share a key ignoring case, so "Foo.cs" and "foo.cs" land in one list;
    /// the key is the child's name when it was added, so renames must go through OnSubItemMoved.
    /// </summary>
    readonly OneToListMap<string, IProjectItem> myNameToSubItemMap = new OneToListMap<string, IProjectItem>(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Not readonly because ReadProjectFolderProperties replaces it with a presized list before
    /// filling it.
    /// </summary>
    [NotNull]
    List<IProjectItem> mySubItems = new List<IProjectItem>();

    /// <summary>
    /// Created only when the constructor gets a non-null path; Location reads through it.
    /// </summary>
    [CanBeNull] readonly CachedProjectItemValue<ProjectFolderImpl, FileSystemPath> myCachedLocation;

    public ProjectFolderPath Path { get; private set; }

    protected ProjectFolderImpl([NotNull] SolutionElement solutionElement, [CanBeNull] ProjectFolderPath path, ProjectFolderImpl parentItem) :
      base(parentItem)
    {
      myKind = ProjectItemKind.PHYSICAL_DIRECTORY;
      Path = path;
      
      if (path != null)
        myCachedLocation = new CachedProjectItemValue<ProjectFolderImpl, FileSystemPath>(solutionElement, this, x => x.Path.GetFolderLocation(x));

      // Maps each file named by a sibling's GetDependsUponFile to the set of siblings depending on
      // it, e.g. b.cs and c.cs both depending on a.cs give a.cs -> {b.cs, c.cs};
      // SubItemsStateTimestamp is supplied as the stamp for this value.
      DependentFilesCache = new CachedProjectItemValue<IProjectFolder, OneToSetMap<IProjectFile, IProjectFile>>(solutionElement,
        this,
        folder =>
        {
          var dependentFiles = new OneToSetMap<IProjectFile, IProjectFile>();
          // Only direct children are scanned; files inside subfolders are left to their own
          // folder's cache.
          foreach (var file in mySubItems.OfType<IProjectFile>())
          {
            var dependsOn = file.GetDependsUponFile();
            if (dependsOn != null)
              dependentFiles.Add(dependsOn, file);
          }
          return dependentFiles;
        },
        null,
        item => SubItemsStateTimestamp
        );

    }

    /// <summary>
    /// Incremented by AddSubItem and RemoveSubItem on every change to the child list.
    /// </summary>
    protected internal int SubItemsStateTimestamp { get; private set; }

    public override string Name
    {
      get
      {
        return Path.ShortName;
      }
    }

    public override FileSystemPath Location
    {
      get { return myCachedLocation.GetValue(); }
    }

    public override ProjectItemKind Kind
    {
      get { return myKind; }
    }

    public override bool IsLinked
    {
      // A linked folder is one whose path is virtual, i.e. an alias over a referenced folder.
      get { return Path != null && Path.IsVirtualPath; }
    }

    public CachedProjectItemValue<IProjectFolder, OneToSetMap<IProjectFile, IProjectFile>> DependentFilesCache { get; private set; }

    /// <summary>
    /// A virtual folder only swaps its alias and rekeys the parent's index; a physical folder is
    /// unregistered, renamed and re-registered, with a MOVED_OUT delta for the old location and a
    /// MOVED_IN delta for the new one.
    /// </summary>
    public override void DoRename(string newName)
    {
      using (Locks.UsingWriteLock())
      {
        if (Path.IsVirtualPath)
        {
          var oldAlias = Path.ShortName;
          // Keeping ReferencedFolderPath means the alias changes while it still refers to the same
          // folder.
          Path = new ProjectFolderPath(newName, Path.ReferencedFolderPath);
          IncrementPathsCacheState();
          if (myParentFolder != null)
            myParentFolder.OnSubItemMoved(this, oldAlias);
          return;
        }

        var oldName = Path.ShortName;

        // Captured before Path changes so the delta and its children carry the old Location.
        ProjectModelChange movedOutDelta = GetChangeDelta(ProjectModelChangeType.MOVED_OUT).Propagate();
        UnadviseFileSystemChanges();
        var solution = (SolutionElement) GetSolution();

        // Removing and re-adding around the Path change lets the solution structure re-register
        // the folder under its new path.
        solution.Structure.OnProjectItemRemoved(this);
        Path = new ProjectFolderPath(newName, FileSystemPath.Empty);
        IncrementPathsCacheState();
        solution.Structure.OnProjectItemAdded(this);
        AdviseFileSystemChanges();

        // The parent's name index is still keyed by the old name, so it must be rekeyed with
        // oldName.
        if (myParentFolder != null)
          myParentFolder.OnSubItemMoved(this, oldName);
        solution.BatchChangeManager.OnChange(movedOutDelta);
        // Built only after the rename, so it reports the new Location.
        ProjectModelChange movedInDelta = GetChangeDelta(ProjectModelChangeType.MOVED_IN);
        solution.BatchChangeManager.OnChange(movedInDelta);
      }
    }

    public void UpdateWatchers()
    {
    }

    /// <summary>
    /// A relative path is resolved against this folder, e.g. "sub/a.cs" becomes Location/sub/a.cs;
    /// of all solution items at that location, the first whose path chain contains this folder is
    /// returned, otherwise null.
    /// </summary>
    public virtual IProjectItem FindProjectItemByLocation(FileSystemPath path)
    {
      if (!path.IsAbsolute)
        path = Location.Combine(path);

      return
        GetSolution().FindProjectItemsByLocation(path).FirstOrDefault(
          item => ProjectUtil.GetPathChain(item).Contains(this));
    }

    internal override void DumpInternal(TextWriter to, int indent)
    {
      DumpSelf(to, indent);
      DumpItems(to,  indent, mySubItems);
    }

    protected virtual void DumpSelf(TextWriter to, int indent)
    {
      to.Write(new string(' ', indent * 2));
      to.WriteLine(ToString());
    }

    /// <summary>
    /// With indent 0 the header is written at 2 spaces and each child is dumped at indent 2, i.e. 4
    /// spaces, so nesting grows by two levels per folder.
    /// </summary>
    protected static void DumpItems(TextWriter to, int indent, ICollection<IProjectItem> subItems)
    {
      if (subItems != null && subItems.Any())
      {
        to.WriteLine(new String(' ', (indent + 1)  * 2) + "Child items:");
        foreach (var projectItem in subItems)
        {
          ((ProjectItemBase)projectItem).DumpInternal(to, indent + 2);
        }
      }
    }

    /// <summary>
    /// Only linked folders and folders sitting directly under a misc-files project subscribe here;
    /// other physical folders do not subscribe through this override.
    /// </summary>
    protected override void AdviseFileSystemChanges()
    {
      if (IsLinked)
      {
        DoAdviseFileSystemChanges();
        return;
      }
      var project = myParentFolder as IProject;
      if (project != null && project.ProjectKind == ProjectKind.MISC_FILES_PROJECT)
      {
        DoAdviseFileSystemChanges();
      }
    }

    /// <summary>
    /// Builds the delta tree recursively from the current children and current Location, so the
    /// moment it is called decides which path the delta carries.
    /// </summary>
    public override ProjectModelChange GetChangeDelta(ProjectModelChangeType changeType)
    {
      var childrenChanges = new ProjectModelChange[mySubItems.Count];
      for (int i = 0; i < mySubItems.Count; i++)
      {
        var item = (ProjectItemBase)mySubItems[i];
        childrenChanges[i] = item.GetChangeDelta(changeType);
      }

      return new ProjectItemChange(childrenChanges, this, ParentFolder, changeType,
        Location, GetPersistentID());
    }

    public override void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProjectFolder(this);
    }

    /// <summary>
    /// Order within the lock: list, stamp, solution structure, then name index under the child's
    /// current name.
    /// </summary>
    protected internal virtual void AddSubItem(ProjectItemBase child)
    {
      using (Locks.UsingWriteLock())
      {
        mySubItems.Add(child);
        SubItemsStateTimestamp++;
        ISolution solution = GetSolution();
        ((SolutionElement) solution).Structure.OnProjectItemAdded(child);
        myNameToSubItemMap.AddValue(child.Name, child);
      }
    }

    

    /// <summary>
    /// Null when nothing matches; when several children share the name ignoring case, the first one
    /// added wins.
    /// </summary>
    public virtual IProjectItem GetSubItem([NotNull] string name)
    {
      // should be only one item
      return myNameToSubItemMap[name].FirstOrDefault();
    }

    public IList<IProjectItem> GetSubItems([NotNull] string name)
    {
      return myNameToSubItemMap[name];
    }

    /// <summary>
    /// Returns the live list, not a copy; callers that add children while iterating must snapshot
    /// it, as BuildFromFileSystemInternal does.
    /// </summary>
    public IList<IProjectItem> GetSubItems()
    {
      return mySubItems;
    }

    /// <summary>
    /// Undoes AddSubItem: removes from the list, bumps the stamp, detaches the child from its
    /// parent and drops it from the index under its current name.
    /// </summary>
    public virtual void RemoveSubItem(ProjectItemBase child)
    {
      using (Locks.UsingWriteLock())
      {
        mySubItems.Remove(child);
        SubItemsStateTimestamp++;
        ISolution solution = GetSolution();
        if (solution != null)
        {
          ((SolutionElement) solution).Structure.OnProjectItemRemoved(child);
        }
        child.myParentFolder = null;
        myNameToSubItemMap.RemoveValue(child.Name, child);
      }
    }

    /// <summary>
    /// Moves the entry from the old key to the item's current name; when the item is a project, the
    /// solution's project collection is also told of the new name.
    /// </summary>
    public void OnSubItemMoved(IProjectItem subItem, string oldName)
    {
      using (Locks.UsingWriteLock())
      {
        var newName = subItem.Name;
        myNameToSubItemMap.RemoveValue(oldName, subItem);
        myNameToSubItemMap.AddValue(newName, subItem);
        var project = subItem as IProject;
        if (project != null)
        {
          var solution = GetSolution();
          if (solution != null)
          {
            ((SolutionElement) solution).ProjectsCollection.OnProjectNameChanged(project);
          }
        }
      }
    }

    public override void OnRemove()
    {
    }

    [NotNull]
    private ProjectFileImpl CreateFileInternal(FileSystemPath location)
    {
      var projectFile = new ProjectFileImpl(location, this);
      AddSubItem(projectFile);
      return projectFile;
    }

    [NotNull]
    private ProjectFolderImpl CreatePhysicalFolderInternal(ProjectFolderPath projectFolderPath)
    {
      var newProjectFolder = new ProjectFolderImpl(((SolutionElement)GetSolution()), projectFolderPath, this);
      AddSubItem(newProjectFolder);
      return newProjectFolder;
    }

    [NotNull]
    private ProjectFileImpl CreateFileFromFileSystem(FileSystemPath location)
    {
      var projectFile = CreateFileInternal(location);
      projectFile.OnOpen();
      return projectFile;
    }

    [NotNull]
    private ProjectFolderImpl CreateFolderFromFileSystem(string shortName)
    {
      var projectFolder = CreatePhysicalFolderInternal(new ProjectFolderPath(shortName, FileSystemPath.Empty));
      AdviseFileSystemChanges();
      return projectFolder;
    }

    [NotNull]
    public IProjectFile DoCreateFile(FileSystemPath location)
    {
      using (Locks.UsingWriteLock())
      {
        var projectFile = CreateFileInternal(location);
        var project = GetProject();
        if (project != null && project.IsOpened)
        {
          var solution = GetSolution();
          using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
          {
            projectFile.OnOpen();
            solution.BatchChangeManager.OnChange(projectFile.GetChangeDelta(ProjectModelChangeType.ADDED));
          }
        }
        return projectFile;
      }
    }

    [NotNull]
    public IProjectFile DoCreateFile(ProjectFilePath path)
    {
      using (Locks.UsingWriteLock())
      {
        var projectFile = new ProjectFileImpl(path, this);
        AddSubItem(projectFile);
        var project = GetProject();
        if (project != null && project.IsOpened)
        {
          var solution = GetSolution();
          using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
          {
            projectFile.OnOpen();
            solution.BatchChangeManager.OnChange(projectFile.GetChangeDelta(ProjectModelChangeType.ADDED));
          }
        }
        return projectFile;
      }
    }

    public IProjectFolder DoCreateFolder(ProjectFolderPath projectFolderPath)
    {
      // The check ignores case, so an existing folder "Src" blocks creating "src"; a file with the
      // same name does not block it.
      if (myNameToSubItemMap[projectFolderPath.ShortName].OfType<IProjectFolder>().Any())
        throw new ArgumentException(String.Format("There is already folder named '{0}' in the folder '{1}", projectFolderPath.ShortName, Location.Name));
      using (Locks.UsingWriteLock())
      {
        var projectFolder = CreatePhysicalFolderInternal(projectFolderPath);
        var project = GetProject();
        if (project != null && project.IsOpened)
        {
          var solution = GetSolution();
          using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
          {
            projectFolder.OnOpen();
            solution.BatchChangeManager.OnChange(projectFolder.GetChangeDelta(ProjectModelChangeType.ADDED));
          }
        }
        return projectFolder;
      }
    }

    /// <summary>
    /// The first pass creates children that exist in the trie but not yet in the tree, recursing
    /// into new folders and stamping new files with the file set's build action while property
    /// notifications are disabled; existing children are left untouched.
    /// </summary>
    void BuildFromFileSystemInternal(QualifiedNamesTrie<FileSystemEntryInfo>.ITrieNode trieNode, BuildAction buildAction)
    {
      foreach (var trieEntry in trieNode.GetChildren())
      {
        var child = (ProjectItemBase)GetSubItem(trieEntry.Key);
        if (child == null)
        {
          var fileSystemEntryInfo = trieEntry.TrieNode.Data;
          if (fileSystemEntryInfo.IsDirectory)
          {
            var newFolder = CreateFolderFromFileSystem(trieEntry.Key);
            newFolder.BuildFromFileSystemInternal(trieEntry.TrieNode, buildAction);
          }
          else
          {
            var newFile = CreateFileFromFileSystem(fileSystemEntryInfo.Path);
            var properties = newFile.GetProperties();
            using (properties.CreateDisableNotificationCookie())
            {
              properties.BuildAction = buildAction;
            }
          }
        }
      }
      // The ToArray snapshot guards the loop against further additions; folders created in the
      // first pass are visited again, but their children now exist, so only already existing
      // subfolders gain items.
      foreach (var projectItem in GetSubItems().ToArray())
      {
        var item = (ProjectItemBase)projectItem;
        var trieEntry = trieNode.FindChild(item.Name);
        if (trieEntry != null)
        {
          var itemAsFolder = item as ProjectFolderImpl;
          if (itemAsFolder != null)
          {
            itemAsFolder.BuildFromFileSystemInternal(trieEntry.TrieNode, buildAction);
          }
        }
      }
    }

    /// <summary>
    /// Each file set is scanned on its own, and its trie is entered at the include pattern's base
    /// path; when that path is not in the trie the set adds nothing. An item created by an earlier
    /// set keeps its build action because existing children are skipped.
    /// </summary>
    void BuildFromFileSystemNoEvents(FileSetSet fileSetSet)
    {
      var fileSystemTries = new List<FileSystemPathTrie<FileSystemEntryInfo>>();
      foreach (var fileSet in fileSetSet.GetFileSets())
      {
        var includePattern = fileSet.IncludePattern;
        var excludePattern = fileSet.ExcludePattern;
        var buildAction = fileSet.BuildAction;
        // A null exclude pattern means nothing is excluded.
        var excludePatterns = excludePattern == null ? EmptyArray<Pattern>.Instance : new[] {excludePattern};
        var scanner = new FileSystemScanner(new[] {includePattern}, excludePatterns);
        scanner.Scan();
        fileSystemTries.Add(scanner.Trie);
        var rootTrieEntry = scanner.Trie.FindTrieNode(includePattern.BasePath);
        if (rootTrieEntry != null)
          BuildFromFileSystemInternal(rootTrieEntry, buildAction);
      }
    }

    /// <summary>
    /// Publishes no change deltas and does not open projects, though added items are still
    /// registered with the solution structure through AddSubItem.
    /// </summary>
    public void AddItemsFromFileSystem([NotNull] FileSetSet fileSetSet)
    {
      using (Locks.UsingWriteLock())
      {
        BuildFromFileSystemNoEvents(fileSetSet);
      }
    }

    /// <summary>
    /// Marks this folder visited, then routes each child change to the item found at the change's
    /// old path inside this subtree; changes with no matching item are ignored.
    /// </summary>
    internal override void ApplyFileSystemChange(FileSystemChangeDelta rootDelta, FileSystemChangeDelta delta, JetHashSet<ProjectItemBase> visited)
    {
      visited.Add(this);
      foreach (var change in delta.GetChildren())
      {
        var item = (ProjectItemBase)FindProjectItemByLocation(change.OldPath);
        if (item != null)
          item.ApplyFileSystemChange(rootDelta, change, visited);
      }
    }

    public override string ToString()
    {
      var type = GetType().Name;
      // An aliased folder shows its alias and its location relative to the parent; a physical one
      // shows only its short name.
      if (Path.IsVirtualPath)
        return string.Format("{0}(Alias : {1}) (Path : {2})", type, Path.ShortName, Location.ConvertToRelativePath(ParentFolder.Location));
      return string.Format("{0}(Path : {1})", type, Path.ShortName);
    }

    static ProjectFolderImpl ReadProjectFolder([NotNull] BinaryReader reader, [NotNull] ProjectFolderImpl parentFolder, FileSystemPath baseLocation, [NotNull] SolutionElement solutionElement, [NotNull] ProjectSerializationIndex index)
    {
      var projectFolderPath = ProjectFolderPath.ReadProjectItemPath(reader);
      // The folder is attached to its parent before its contents are read, so it is already in the
      // tree when its own children are added to it.
      var projectFolder = new ProjectFolderImpl(solutionElement, projectFolderPath, parentFolder);
      parentFolder.AddSubItem(projectFolder);
      ReadProjectFolderProperties(reader, projectFolder, baseLocation, solutionElement, index);
      return projectFolder;
    }

    public virtual bool WriteProjectFolder([NotNull] BinaryWriter writer, [NotNull] ProjectSerializationIndex index,
      [NotNull] FileSystemPath baseLocation)
    {
      // Path first, then contents; ReadProjectFolder reads in the same order.
      Path.WriteProjectItemPath(writer, baseLocation);
      return WriteProjectFolderProperties(writer, index, baseLocation);
    }

    /// <summary>
    /// Layout: subfolder count, file count, then for each subfolder a project flag and its data,
    /// then each file. Projects count as subfolders since they are folders; children that are
    /// neither folders nor files are not written.
    /// </summary>
    protected bool WriteProjectFolderProperties([NotNull] BinaryWriter writer, [NotNull] ProjectSerializationIndex index, [NotNull] FileSystemPath baseLocation)
    {
      var subFolders = mySubItems.OfType<IProjectFolder>().ToList();
      var projectFiles = mySubItems.OfType<IProjectFile>().ToList();

      writer.Write((UInt16)subFolders.Count);
      writer.Write((UInt16)projectFiles.Count);

      foreach (var subFolder in subFolders)
      {
        writer.Write(subFolder is IProject);
        subFolder.WriteProjectFolder(writer, index, baseLocation);
      }

      foreach (var projectFile in projectFiles)
      {
        projectFile.WriteProjectFile(writer, index, baseLocation);
      }
      return true;
    }

    protected static void ReadProjectFolderProperties([NotNull] BinaryReader reader,
                                                    [NotNull] ProjectFolderImpl projectFolder,
                                                    FileSystemPath baseLocation,
                                                    [NotNull] SolutionElement solutionElement,
                                                    [NotNull] ProjectSerializationIndex index)
    {
      // Must read the counts in the order WriteProjectFolderProperties wrote them; e.g. 2
      // subfolders and 3 files presize the list for 5.
      int subFoldersCount = reader.ReadInt16();
      int filesCount = reader.ReadInt16();
      projectFolder.mySubItems = new List<IProjectItem>(subFoldersCount + filesCount);

      for (int i = 0; i < subFoldersCount; i++)
      {
        bool isProject = reader.ReadBoolean();
        // The flag written by the writer decides whether the entry is a nested project or a plain
        // folder.
        if (isProject)
          ProjectImpl.ReadProject(reader, solutionElement, index, projectFolder, baseLocation);
        else
          ReadProjectFolder(reader,  projectFolder, baseLocation, solutionElement, index);
      }

      for (int i = 0; i < filesCount; i++)
      {
        ProjectFileImpl.ReadProjectFile(reader, projectFolder, baseLocation);
      }
    }
  }
}
