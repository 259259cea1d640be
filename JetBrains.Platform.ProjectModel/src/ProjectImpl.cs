/*
 * Represents a project node in the solution's project model: a folder that also holds module
 * references, a project file, a location, a name and flavours. Instances come from the static
 * factories, or from ReadProject, which reads a binary stream in the same order that
 * WriteProjectFolder writes it. A lifetime definition, terminated by Dispose, runs registered
 * actions that clear the solution link, stop file-system watching and detach the project from its
 * parent or from the solution. References, moves, renames and removals run under the write lock
 * and report ProjectModelChange deltas to the solution's BatchChangeManager. Reference events are
 * sent only while IsOpened is set.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Model2.References;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.WebSite;
using JetBrains.ProjectModel.References;
using JetBrains.ProjectModel.References.Impl;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Application;
using JetBrains.Application.Progress;

namespace JetBrains.ProjectModel
{
  public class ProjectImpl : ProjectFolderImpl, IProject, IProjectCollection
  {
    [NotNull]
    public static ProjectImpl CreateProjectImpl([NotNull] SolutionElement solutionElement,
      [NotNull] IProjectProperties projectProperties, [NotNull] IShellLocks locks,
      Guid guid, ProjectFolderImpl parentProject, [NotNull] FileSystemPath location,
      [NotNull] FileSystemPath projectFileLocation, [CanBeNull] string projectName)
    {
      // Passes every value through unchanged; the caller has already split the location, the
      // project file path and the name.
      return new ProjectImpl(solutionElement, projectProperties, locks, guid, parentProject, location,
        projectFileLocation, projectName);
    }

    [NotNull]
    public static ProjectImpl CreateProjectImpl([NotNull] SolutionElement solutionElement,
      [NotNull] IProjectProperties projectProperties, [NotNull] IShellLocks locks,
      Guid guid, ProjectFolderImpl parentFolder, [CanBeNull] FileSystemPath projectFileLocation)
    {
      if (projectFileLocation.IsAbsolute)
      {
        if (projectProperties.ProjectKind == ProjectKind.SOLUTION_FOLDER)
          return new ProjectImpl(solutionElement, projectProperties, locks, guid, parentFolder,
            projectFileLocation, FileSystemPath.Empty, projectFileLocation.Name);

        return new ProjectImpl(solutionElement, projectProperties, locks, guid, parentFolder,
          projectFileLocation.Directory, projectFileLocation,
          GetProjectName(projectFileLocation, projectProperties));
      }

      return new ProjectImpl(solutionElement, projectProperties, locks, guid, parentFolder, FileSystemPath.Empty,
        FileSystemPath.Empty, projectFileLocation.Name);
    }

    /// <summary>
    /// Lock source handed on to new sub-projects and used by the lifetime cleanup to detach a
    /// top-level project.
    /// </summary>
    private readonly IShellLocks myLocks;
    /// <summary>
    /// Owns the project's lifetime; the references collection and the cleanup actions are bound to
    /// it.
    /// </summary>
    private readonly LifetimeDefinition myLifetimeDefinition;
    
    /// <summary>
    /// Empty for solution folders and for projects created from a relative path; DoRename and
    /// MoveToNewLocation only change it when it is non-empty.
    /// </summary>
    [NotNull]
    public FileSystemPath ProjectFileLocation { get; private set; }

    [CanBeNull]
    public IAssemblyCookie OutputAssemblyFileCookie { get; set; }
    
    [NotNull]
    public Guid Guid { get; private set; }

    [NotNull]
    public IProjectProperties ProjectProperties { get; private set; }


    [UsedImplicitly] // used by QuickHelp in ReSharper
    internal IProjectFlavor[] FlavorNames
    {
      get
      {
        // Resolves the flavour factory from the solution's components on first use and caches it
        // in myFactory; HasFlavour does the same.
        if (myFactory == null)
          myFactory = GetSolution().GetComponent<ProjectFlavoursFactory>();
        // Maps each project type GUID to a flavour and drops GUIDs the factory returns null for.
        return
          ProjectProperties.ProjectTypeGuids.Select(x => myFactory.GetFlavourbyId(x)).SelectNotNull(x => x).ToArray();
      }
    }

    public bool HasFlavour<T>() where T : IProjectFlavor
    {
      if (myFactory == null)
        myFactory = GetSolution().GetComponent<ProjectFlavoursFactory>();
      // Any GUID the factory returns null for is dropped by OfType, so unknown type GUIDs never
      // match.
      return ProjectProperties.ProjectTypeGuids.Select(myFactory.GetFlavourbyId).OfType<T>().Any();
    }

    private static String GetProjectName(
      [NotNull] FileSystemPath projectFileLocation, [NotNull] IProjectProperties projectProperties)
    {
      // A regular project drops the extension ("App.csproj" gives "App"); other kinds keep the
      // full file name.
      return projectProperties.ProjectKind == ProjectKind.REGULAR_PROJECT
               ? projectFileLocation.NameWithoutExtension
               : projectFileLocation.Name;
    }

    protected ProjectImpl([NotNull] SolutionElement solutionElement,
      [NotNull] IProjectProperties projectProperties, [NotNull] IShellLocks locks,
      Guid guid, [CanBeNull] ProjectFolderImpl parentProject, [NotNull] FileSystemPath location,
      [NotNull] FileSystemPath projectFileLocation, string projectName)
      : base(solutionElement, null, parentProject)
    {
      // Checked at run time because the NotNull attributes do not enforce anything.
      if (location == null)
        throw new ArgumentNullException("location");
      if (projectFileLocation == null)
        throw new ArgumentNullException("projectFileLocation");
      ProjectFileLocation = projectFileLocation;
      myLocation = location;
      myProjectName = projectName;

      mySolution = solutionElement;
      ProjectProperties = projectProperties;
      // Links the build settings and the active configuration back to this project when the
      // properties supply them.
      var buildSettings = projectProperties.BuildSettings;
      if (buildSettings != null)
        buildSettings.Project = this;
      var activeConfiguration = projectProperties.ActiveConfiguration;
      if (activeConfiguration != null)
        activeConfiguration.Project = this;
      Guid = guid;
      myLocks = locks;

      // Rooted in the eternal lifetime, so only Dispose ends it.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, "ProjectImpl");
      var lifetime = myLifetimeDefinition.Lifetime;

      // Once mySolution is cleared, IsValid returns false and DoRemoveModuleReferenceCore becomes
      // a no-op.
      lifetime.AddAction(() => mySolution = null);

      // Bound to the project lifetime; ReadProject swaps this collection for one read from the
      // stream.
      myReferences = new ReferencesCollection<IProjectToModuleReference>(lifetime, locks);

      // On termination, a top-level project is removed from the solution under the write lock, and
      // a nested one is removed from its parent. That branch casts the parent to ProjectImpl.
      lifetime.AddAction(UnadviseFileSystemChanges);      lifetime.AddAction(() =>
        {
          if (ParentFolder == null)
          {
            myLocks.ExecuteWithWriteLock(() => mySolution.RemoveTopLevelProject(this));
          }
          else
            ((ProjectImpl) ParentFolder).RemoveSubItem(this);
          RemoveInternal();
        }
      );

      // Marks this project and everything below it as added explicitly.
      this.SetAddedExplicitlyPropertyRecursive(true);
    }

    private FileSystemPath myLocation;

    [CanBeNull]
    private IProjectFile myProjectFile;

    /// <summary>
    /// Terminating the definition runs every action registered in the constructor.
    /// </summary>
    public void Dispose()
    {
      myLifetimeDefinition.Terminate();
    }

    [CanBeNull]
    private IReferencesCollection<IProjectToModuleReference> myReferences;
    private string myProjectName;
    private SolutionElement mySolution;

    public PlatformID PlatformID
    {
      get { return ProjectProperties.PlatformId; }
    }

    public bool IsWebApplication
    {
      get
      {
        return this.IsWebApplication();
      }
    }

    public ProjectKind ProjectKind
    {
      get { return ProjectProperties.ProjectKind; }
    }

    public override ProjectItemKind Kind
    {
      get
      {
        return ProjectItemKind.PROJECT;
      }
    }

    public bool IsOpened { get; set; }
    
    public bool IsWebProject
    {
      get { return ProjectProperties is WebSiteProjectProperties; }
    }

    public override void Accept(ProjectVisitor projectVisitor)
    {
      projectVisitor.VisitProject(this);
    }

    public IEnumerable<IProjectToModuleReference> GetModuleReferences()
    {
      // Returns the live collection itself, so later additions and removals show through the
      // returned object.
      return myReferences;
    }

    public ICollection<IModuleToModuleReference> GetReferences()
    {
      // Takes a snapshot list holding only the references that are module-to-module.
      return myReferences.OfType<IModuleToModuleReference>().ToList();
    }

    public void DoRemoveReference([NotNull] IProjectToModuleReference referenceToRemove)
    {
      // For an SDK reference, each nested assembly reference is removed before the SDK reference
      // itself.
      var sdk = referenceToRemove as IProjectToSdkReference;
      if (sdk != null)
      {
          foreach (var reference in sdk.NestedAssemblyReferences)
          {
              DoRemoveModuleReferenceCore(reference);  
          }
      }
      DoRemoveModuleReferenceCore(referenceToRemove);
    }

    private void DoRemoveModuleReferenceCore([NotNull]IProjectToModuleReference referenceToRemove)
    {
      using (Locks.UsingWriteLock())
      {
        // Does nothing silently once the solution link is cleared by Dispose or the solution is
        // invalid.
        if (mySolution == null || !mySolution.IsValid())
          return;
        //We should not do anything if solution is invalid
        using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
        {
          // The reference is disposed only after the removal event is raised.
          myReferences.RemoveReference(referenceToRemove);
          RaiseReferenceRemoved(referenceToRemove);
          referenceToRemove.Dispose();
        }
      }
    }

    public ProjectLanguage DefaultLanguage
    {
      get { return ProjectProperties.DefaultLanguage; }
    }

    public override ISolution GetSolution()
    {
      return mySolution;
    }

    public override bool IsValid()
    {
      // Valid only while every ancestor folder is valid and the solution is present and valid.
      if (ParentFolder != null && !ParentFolder.IsValid()) return false;
      return mySolution != null && mySolution.IsValid();
    }

    public override void AssertIsValid()
    {
      var parentItem = ParentFolder;
      mySolution.AssertIsValid();
    }

    public override IProject GetProject()
    {
      return this;
    }

    public string Presentation
    {
      get { return GetPresentableProjectPath(); }
    }

    public sealed override string Name
    {
      get { return myProjectName; }
    }

    /// <summary>
    /// Base directory of the project, project file located in here
    /// </summary>
    public override FileSystemPath Location
    {
      // Falls back to the solution file's directory when no location was set, as with
      // relative-path projects.
      get { return myLocation.IsEmpty ? GetSolution().SolutionFilePath.Directory : myLocation; }
    }

    /// <summary>
    /// Project file, not item that contains this but <see cref="ProjectFileLocation"/>
    /// </summary>
    [CanBeNull]
    public IProjectFile ProjectFile
    {
      get { return myProjectFile; }
      internal set { myProjectFile = value; }
    }

    public void DoCreateProjectFile([NotNull] FileSystemPath projectFilePath)
    {
      // Creates a file item for the given path and keeps it as the project file.
      myProjectFile = DoCreateFile(projectFilePath);
    }

    public override void DoRemove()
    {
      var solution = GetSolution();
      if (solution == null)
      {
        // Removal needs the solution link, which Dispose clears.
        throw new InvalidOperationException(string.Format(
                                              "Attempted to remove a project {0} ({1}) that is not inside of a solution",
                                              Name, Location));
      }
      using (Locks.UsingWriteLock())
      {
        using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
        {
          // Nested projects are copied to a list before removal because each removal changes the
          // sub-item list.
          foreach (ProjectItemBase item in GetSubItems().OfType<IProject>().ToList())
            item.DoRemove();

          ((SolutionElement) solution).RemoveProjectImpl(this);
          // The solution entry is removed before the project itself is torn down.
          RemoveInternal();
        }
      }
    }

    public void MoveToNewLocation(FileSystemPath newProjectFileLocation)
    {
      // A project with an empty location cannot be moved; this is logged and the call returns.
      if (myLocation.IsEmpty)
      {
        Logger.Fail("Can not move project without location");
        return;
      }

      using (Locks.UsingWriteLock())
      {
        // The MOVED_OUT delta is built before any path changes, so it records the old location.
        var oldProjectModelChange = GetChangeDelta(ProjectModelChangeType.MOVED_OUT).Propagate();
        
        var solutionElement = (SolutionElement)GetSolution();
        // The project is taken out of the solution structure and file watching while its paths
        // change, then put back, so both pick up the new paths.
        solutionElement.Structure.OnProjectItemRemoved(this);
        this.UnadviseFileSystemChanges();
        myLocation = newProjectFileLocation.Directory;
        // The project file path changes only if the project had one.
        if (!ProjectFileLocation.IsEmpty)
          ProjectFileLocation = newProjectFileLocation;
        // Moving to D:\new\Lib.csproj sets the location to D:\new and the name to "Lib".
        myProjectName = newProjectFileLocation.NameWithoutExtension;
        // Bumps the path cache state so cached item paths are recomputed.
        this.IncrementPathsCacheState();
        AdviseFileSystemChanges();
        solutionElement.Structure.OnProjectItemAdded(this);
        var batchChangeManager = solutionElement.BatchChangeManager;
        // The old delta is sent first; the MOVED_IN delta is built afterwards so it describes the
        // new paths.
        batchChangeManager.OnChange(oldProjectModelChange);

        var newProjectModelChange = GetChangeDelta(ProjectModelChangeType.MOVED_IN);
        batchChangeManager.OnChange(newProjectModelChange);
      }
    }

    public IBuildSettings BuildSettings
    {
      get { return ProjectProperties.BuildSettings; }
    }

    public IProjectConfiguration ActiveConfiguration
    {
      get
      {
        return ProjectProperties.ActiveConfiguration;
      }
    }

    public IProject AddProjectFromLocation(IProjectProperties projectProperties, FileSystemPath projectFileLocation, Guid projectGuid)
    {
      // The new project is created with this project as its parent and shares its locks.
      var newProject = CreateProjectImpl(mySolution, projectProperties, myLocks, projectGuid, this, projectFileLocation);

      using (Locks.UsingWriteLock())
      {
        AddProject(newProject);
        
        // The project is opened only while the solution is still valid.
        if (mySolution.IsValid())
          mySolution.ProjectManager.OpenProject(newProject, null);
      }
      
      return newProject;
    }

    private void AddProject(IProject project)
    {
      AddSubItem((ProjectItemBase) project);
    }

    protected override internal void AddSubItem(ProjectItemBase child)
    {
      base.AddSubItem(child);
      var project = child as IProject;
      // Sub-projects are also registered in the solution's projects collection.
      if (project != null) mySolution.ProjectsCollection.AddProject(project);
    }

    public override void RemoveSubItem(ProjectItemBase child)
    {
      var project = child as IProject;
      // The project is unregistered from the solution collection before the base folder drops it.
      if (project != null) mySolution.ProjectsCollection.RemoveProject(project);
      base.RemoveSubItem(child);
    }

    public class ItemsCollector : RecursiveProjectVisitor
    {
      /// <summary>
      /// Maps each visited item to its location; Dictionary.Add throws if the same item is visited
      /// twice.
      /// </summary>
      public readonly Dictionary<IProjectItem, FileSystemPath> Locations = new Dictionary<IProjectItem, FileSystemPath>();

      public override void VisitProjectItem(IProjectItem projectItem)
      {
        Locations.Add(projectItem, projectItem.Location);
        base.VisitProjectItem(projectItem);
      }
    }

    public ICollection<IProject> GetAllProjects()
    {
      // Collects this project and the projects reached below it.
      var collector = new MyProjectCollectingVisitor();
      Accept(collector);
      return collector.GetAllProjects();
    }

    private class MyProjectCollectingVisitor : RecursiveProjectVisitor
    {
      private readonly List<IProject> myProjects = new List<IProject>();


      public override void VisitProject(IProject project)
      {
        // The base call runs first, so projects it reaches are added before this one, which ends
        // up after them in the list.
        base.VisitProject(project);
        myProjects.Add(project);
      }

      public List<IProject> GetAllProjects()
      {
        return myProjects;
      }
    }

    public override ProjectModelChange GetChangeDelta(ProjectModelChangeType changeType)
    {
      // A move reports only the item tree; other change types also report each reference.
      bool includeReferences = changeType != ProjectModelChangeType.MOVED_IN &&
                               changeType != ProjectModelChangeType.MOVED_OUT;

      var children = GetSubItems();
      // Sized exactly: 3 children and 2 references give 5 slots for an ADDED change, but 3 for
      // MOVED_IN.
      var subchange = new ProjectModelChange[children.Count + (includeReferences? myReferences.Count:0)];
      int i = 0;
      foreach (ProjectItemBase child in children)
      {
        subchange[i++] = child.GetChangeDelta(changeType);
      }

      if (includeReferences)
      {
        foreach (var reference in myReferences)
        {
          subchange[i++] = new ProjectReferenceChange(reference, changeType);
        }
      }
      return new ProjectItemChange(subchange, this, ParentFolder, changeType, Location, GetPersistentID());
    }

    internal void OpenImpl()
    {
      // Opens the project by running the open visitor over it.
      Accept(new MyOpenVisitor());
    }

    protected override void AdviseFileSystemChanges()
    {
      // this is the default behavior
      if (ProjectKind != ProjectKind.MISC_FILES_PROJECT &&
          ProjectKind != ProjectKind.SOLUTION_PROJECT &&
          ProjectKind != ProjectKind.SOLUTION_FOLDER)
        DoAdviseFileSystemChanges();
    }

    public void DoAddReference(IProjectToModuleReference addedReference)
    {
      // Nested assembly references of an SDK are added before the SDK reference itself.
      var sdk = addedReference as IProjectToSdkReference;
      if (sdk != null)
      {
        foreach (var reference in sdk.NestedAssemblyReferences)
        {
          DoAddReferenceCore(reference);
        }
      }
      DoAddReferenceCore(addedReference);
    }

    private void DoAddReferenceCore(IProjectToModuleReference addedReference)
    {
      using (Locks.UsingWriteLock())
      {
        myReferences.AddReference(addedReference);
        RaiseReferenceAdded(addedReference);
      }
    }

    /// <summary>
    /// Nested references go through DoAddReference, so a nested SDK reference also adds its own
    /// children. The outer SDK goes through the core method so its nested references are not added
    /// twice.
    /// </summary>
    public void AddSdkReference(SdkReferenceImpl referenceImplToAdd)
    {
      foreach (var referenceImpl in referenceImplToAdd.NestedAssemblyReferences)
      {
        DoAddReference(referenceImpl);
      }
      DoAddReferenceCore(referenceImplToAdd);
    }

    private void RaiseReferenceAdded(IProjectToModuleReference reference)
    {
      // No change is sent while the project is not opened, although the collection is still
      // updated.
      if (!IsOpened)
        return;

      var reference1 = new ProjectReferenceChange(reference, ProjectModelChangeType.ADDED);
      // The single reference change is wrapped in a SUBTREE change for this project, so listeners
      // see it under the project node.
      mySolution.BatchChangeManager.OnChange(new ProjectItemChange(new ProjectModelChange[]{reference1}, this, ParentFolder, ProjectModelChangeType.SUBTREE, Location, GetPersistentID()));
    }

    private void RaiseReferenceRemoved(IProjectToModuleReference reference)
    {
      if (!IsOpened)
        return;

      var reference1 = new ProjectReferenceChange(reference, ProjectModelChangeType.REMOVED);
      mySolution.BatchChangeManager.OnChange(new ProjectItemChange(new ProjectModelChange[]{reference1}, this, ParentFolder, ProjectModelChangeType.SUBTREE, Location, GetPersistentID()));
    }

    internal override void DumpInternal(TextWriter to, int indent)
    {
      // When a project file exists, it is dumped last, after the other sub-items.
      IProjectFile projectFile = ProjectFile;
      if (projectFile != null)
      {
        DumpSelf(to, indent);
        var items =
            new List<IProjectItem>(GetSubItems().Where(item => item != projectFile)) { projectFile };

        ProjectFolderImpl.DumpItems(to, indent, items);
      }
      else
        base.DumpInternal(to, indent);
      
      // Two spaces per level: an indent of 1 gives 4 spaces for headings and 6 for entries.
      string tab = new string(' ', (indent + 1)*2);
      string tab2 = new string(' ', (indent + 2)*2);
      to.WriteLine(tab + "Referenced projects:");
      foreach (var reference in this.GetProjectReferences().OrderBy(reference => reference.Name))
      {
        // Project references are sorted by name and print "unresolved" when no target is found.
        var resolvedTarget = reference.ResolveResult();
        to.WriteLine("{0}{1} ({2})", tab2, reference.Name, resolvedTarget != null? resolvedTarget.Name: "unresolved");
      }

      to.WriteLine(tab + "Referenced assemblies:");
      foreach (var reference in this.GetAssemblyReferences().OrderBy(reference => reference.Name))
      {
        // A resolved reference prints the resolved assembly name; an unresolved one prints the
        // full name of its target.
        if (reference.IsResolved())
        {
          to.WriteLine(tab2 + ((IModuleToAssemblyReference) reference).ResolveResult().AssemblyName + ", Resolved");
        } else
        {
          to.WriteLine(tab2 + ((IModuleToAssemblyReference) reference).ReferenceTarget.AssemblyName.FullName + ", Unresolved");
        }
      }
    }

    public override string ToString()
    {
      // The misc files project and solution folders omit the platform from the text.
      if (ProjectKind == ProjectKind.MISC_FILES_PROJECT || ProjectKind == ProjectKind.SOLUTION_FOLDER)
        return string.Format("{0}(Name : {1})", GetType().Name, Name);
      return string.Format("{0}(Name : {1}, PlatformId: '{2}')", GetType().Name, Name, PlatformID);
    }

    protected override void DoMoveImpl(IProjectFolder newParentItem)
    {
      // removing from the old place
      if (myParentFolder == null)
        mySolution.RemoveTopLevelProject(this);
      else
      {
        myParentFolder.RemoveSubItem(this);

        // throw parent away
        myParentFolder = null;
      }

      // adding to the new place
      if (newParentItem != null)
      {
        // A null new parent makes the project top-level again.
        myParentFolder = (ProjectFolderImpl) newParentItem;

        myParentFolder.AddSubItem(this);
      }
      else
        mySolution.AddTopLevelProject(this);

      // Paths depend on the parent chain, so the path cache is refreshed after the move.
      IncrementPathsCacheState();
    }


    public override void DoRename(string newName)
    {
      if (!ProjectFileLocation.IsEmpty)
      {
        // Keeps the extension and the directory: renaming App.csproj to "Core" gives Core.csproj,
        // and the project file item is renamed to match.
        string filename = newName + ProjectFileLocation.ExtensionWithDot;
        ProjectFileLocation = ProjectFileLocation.Directory.Combine(filename);
        if (myProjectFile != null)
        {
          ((ProjectFileImpl)myProjectFile).DoRename(filename);
        }
      }

      myProjectName = newName;
      var solution = GetSolution();
      //we need to notify project collection about name change to move project to different node in solutionexplorer tree
      ((SolutionElement) solution).ProjectsCollection.OnProjectNameChanged(this);
      IncrementPathsCacheState();
      // Reported as a PROPERTIES change with no sub-changes.
      solution.BatchChangeManager.OnChange(new ProjectItemChange(EmptyList<ProjectModelChange>.InstanceList, 
        this, ParentFolder, ProjectModelChangeType.PROPERTIES, Location, GetPersistentID()));
    }

    public override bool WriteProjectFolder(BinaryWriter writer, ProjectSerializationIndex serializationIndex, FileSystemPath baseLocation)
    {
      byte factoryIndex;
      // The factory GUID is stored as a one-byte index; if it is not in the index, nothing is
      // written and false is returned.
      if (!serializationIndex.IndexByGuid.TryGetRightByLeft(ProjectProperties.OwnerFactoryGuid, out factoryIndex))
      {
        Assertion.Fail("Can not access index by guid: {0}", ProjectProperties.OwnerFactoryGuid);
        return false;
      }

      // ReadProject reads these fields in the same order: name, file path, location, GUID bytes,
      // factory index, properties, references, folder data.
      writer.Write(myProjectName);
      writer.Write(ProjectFileLocation.FullPath);
      writer.Write(myLocation.FullPath);
      writer.Write(Guid.ToByteArray());
      writer.Write(factoryIndex);
      ProjectProperties.WriteProjectProperties(writer);
      myReferences.WriteKnownProjectToModuleReferences(writer);
      return WriteProjectFolderProperties(writer, serializationIndex, baseLocation);
    }

    public static ProjectImpl ReadProject(BinaryReader reader, SolutionElement solutionElement, ProjectSerializationIndex index,
      [CanBeNull] ProjectFolderImpl containingFolder, FileSystemPath baseLocation)
    {
      string projectName = reader.ReadString();
      var projectFileLocation = new FileSystemPath(reader.ReadString());
      FileSystemPath location = new FileSystemPath(reader.ReadString());
      // Guid.ToByteArray always yields 16 bytes, matching this read.
      var projectGuid = new Guid(reader.ReadBytes(16));
      byte factoryIndex = reader.ReadByte();
      Guid factoryGuid;
      // Turns the byte back into the factory GUID, then the GUID into the properties factory. Any
      // failed lookup logs and returns null, leaving the stream partly read.
      if (!index.IndexByGuid.TryGetLeftByRight(factoryIndex, out factoryGuid))
      {
        Logger.Fail("Can not access guid by index: {0}", factoryIndex);
        return null;
      }
      IProjectPropertiesFactory factory;
      if (!index.FactoryByGuid.TryGetValue(factoryGuid, out factory))
      {
        Logger.Fail("Can not find factory by guid: {0}", factoryGuid);
        return null;
      }
      IProjectProperties projectProperties = factory.Read(reader, index);
      if (projectProperties == null)
      {
        Logger.Fail("Can not read properties for project: {0}", projectName);
        return null;
      }
      // The project is attached to its folder or to the solution before its references and folder
      // contents are read.
      ProjectImpl project = CreateProjectImpl(solutionElement, projectProperties, solutionElement.Locks, projectGuid,
        containingFolder, location, projectFileLocation, projectName);
      
      if (containingFolder != null)
        containingFolder.AddSubItem(project);
      else
        solutionElement.AddTopLevelProject(project);

      var lt = project.myLifetimeDefinition.Lifetime;
      // Replaces the constructor's empty collection with references read from the stream, bound to
      // the same project lifetime.
      project.myReferences = ReferencesCollection<IProjectToModuleReference>.ReadKnownProjectToModuleReferences(lt, reader, project, solutionElement.Locks);

      // all set, read folder and items
      ReadProjectFolderProperties(reader, project, baseLocation, solutionElement, index);
      return project;
    }

    /// <summary>
    /// Flavour factory cache, filled on first use by FlavorNames or HasFlavour.
    /// </summary>
    private ProjectFlavoursFactory myFactory;
  }
}
