/*
 * Holds the in-memory state of one solution: its top-level projects, a structure index of project
 * items, user data, properties and its registration as a change provider. The constructor creates
 * two built-in projects under the write lock, the miscellaneous files project and then the
 * solution project, then creates the batch change manager and registers with the change manager;
 * Dispose unregisters. AssemblyCollection, FileSystemTracker and ProjectManager stay null until
 * InitializationCompleted pulls them from the container of SolutionInstance, which must be set
 * first. Members that use them, such as UpdateOutputAssemblies, GetAllAssemblies and project
 * opening, depend on that call. Static helpers build settings file paths from the solution path
 * and a settings scope.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Configuration;
using JetBrains.Application.FileSystemTracker;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Model2.Assemblies;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Properties.Common;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public class SolutionElement : ISolution
  {
    public SolutionElement(FileSystemPath path, ISolutionOwner solutionOwner,
      ChangeManager changeManager, IShellLocks locks, PlatformManager platformManager)
    {
      myOpenFinished = false;

      SolutionOwner = solutionOwner;
      SolutionFilePath = path;
      myChangeManager = changeManager;
      Locks = locks;
      PlatformManager = platformManager;
      ProjectsCollection = new ProjectsCollection(Locks, solutionOwner);
      Structure = new SolutionStructure(Locks);

      // Each built-in project goes through AddTopLevelProject, which updates both
      // ProjectsCollection and Structure, so both must exist before these calls.
      using (locks.UsingWriteLock())
      {
        CreateMiscellaneousProject();
        CreateSolutionProject();
      }

      BatchChangeManager = new ProjectModelBatchChangeManager(this, changeManager, locks);
      // Paired with UnregisterChangeProvider in Dispose.
      myChangeManager.RegisterChangeProvider(this);
    }

    public ISolutionOwner SolutionOwner { get; private set; }

    public IShellLocks Locks { get; private set; }
    public PlatformManager PlatformManager { get; private set; }
    /// <summary>
    /// Null until InitializationCompleted resolves it from the solution component container.
    /// </summary>
    public ProjectManager ProjectManager { get; private set; }
    public IFileSystemTracker FileSystemTracker { get; private set; }

    public IAssemblyCollection AssemblyCollection { get; private set; }
    public IProjectModelBatchChangeManager BatchChangeManager { get; private set; }

    /// <summary>
    /// Must be assigned before InitializationCompleted, which reads its SolutionComponentContainer.
    /// </summary>
    public SolutionInstance SolutionInstance { get; set; }

    
    internal ProjectsCollection ProjectsCollection { get; private set; }

    public SolutionStructure Structure { get; private set; }

    public FileSystemPath SolutionFilePath { get; private set; }

    /// <summary>
    /// Only ever grows; IncrementPathsCacheState uses Interlocked, so concurrent increments are not
    /// lost.
    /// </summary>
    internal int ModificationTimestamp
    {
      get { return myModificationTimestamp; }
    }

    internal void IncrementPathsCacheState()
    {
      Interlocked.Increment(ref myModificationTimestamp);
    }

    public void WriteSolution(BinaryWriter writer)
    {
      // Writing runs under the read lock, while ReadSolution takes no lock itself. Both are given
      // the solution file's directory.
      Locks.ExecuteWithReadLock(() => ProjectsCollection.WriteTopLevelProjects(writer, SolutionFilePath.Directory));
    }

    public void ReadSolution(BinaryReader reader)
    {
      ProjectsCollection.ReadTopLevelProjects(reader, this, SolutionFilePath.Directory);
    }

    #region Project helpers
    public static readonly Guid SolutionProjectGuid       = new Guid("F300DC1B-E643-4CCB-80EE-A7F840B07500");
    public static readonly Guid MiscellaneousFilesProjectGuid = new Guid("7020124F-9FFC-4AC3-8F3D-AAB8E0240759");

    public const string SolutionProjectName = "&";
    public const string MiscellaneousFiles  = "Miscellaneous Files";
    #endregion

    #region Project attributes
    /// <summary>
    /// Assigned only in InitializationCompleted, and only when the solution path is absolute.
    /// </summary>
    [NotNull]
    private IProjectFile mySolutionFile;
    [NotNull]
    private IProject mySolutionProject;

    [NotNull]
    private IProject myMiscFilesProject;
    #endregion

    /// <summary>
    /// Set by the first Dispose call; a second call throws.
    /// </summary>
    private bool myIsDisposed;
    private readonly UserDataHolder myUserDataHolder = new UserDataHolder();
    private readonly UserDataHolder myProperties = new UserDataHolder();
    private readonly ChangeManager myChangeManager;

    private bool myOpenFinished;

    private int myModificationTimestamp;

    private void CreateSolutionProject()
    {
      mySolutionProject = ProjectImpl.CreateProjectImpl(
        this,
        new SolutionProjectProperties(),
        Locks,
        SolutionProjectGuid,
        null,
        FileSystemPath.Empty,
        FileSystemPath.Empty,
        SolutionProjectName);

      AddTopLevelProject(mySolutionProject);
    }

    private void CreateMiscellaneousProject()
    {
      myMiscFilesProject = ProjectImpl.CreateProjectImpl(
        this,
        new MiscFilesProjectProperties(),
        Locks,
        MiscellaneousFilesProjectGuid,
        null,
        FileSystemPath.Empty,
        FileSystemPath.Empty,
        MiscellaneousFiles);

      AddTopLevelProject(myMiscFilesProject);
    }

    public string Name
    {
      get { return SolutionFilePath.NameWithoutExtension; }
    }

    public ISolution GetSolution()
    {
      return this;
    }

    public bool IsTemporary
    {
      get
      {
        try
        {
          // True when the solution file does not exist. Any exception from the check is logged and
          // also counts as temporary.
          return !SolutionFilePath.ExistsFile;
        }
        catch (Exception exception)
        {
          Logger.LogExceptionSilently(exception);
          return true;
        }
      }
    }

    public IProject MiscFilesProject
    {
      get { return myMiscFilesProject; }
    }

    public void BeforeTransactionCommits(BeforeChangesCommitsEventArgs beforeChangesCommitsEventArgs)
    {
      IList<ProjectModelChange> changes = beforeChangesCommitsEventArgs.ProjectModelBatchChange.GetChanges();
      // Each change in the batch is forwarded to ProjectsCollection in batch order before the
      // transaction commits.
      changes.ForEach(change => ProjectsCollection.OnProjectModelChange(change));
    }

    public IProject GetProjectByGuid(Guid projectGuid)
    {
      var projects = ProjectsCollection.GetProjectsByGuid(projectGuid);
      // Several projects can share a GUID; the first one found is returned, or null when none
      // matches.
      return projects.FirstOrDefault();
    }

    public object Execute(IChangeMap changeMap)
    {
      return null;
    }

    public IList<IAssembly> GetAllAssemblies()
    {
      return AssemblyCollection.GetAllAssemblies();
    }

    public object GetProperty(Key propertyName)
    {
      return myProperties.GetData((Key<object>) propertyName);
    }

    public void SetProperty(Key propertyName, object propertyValue)
    {
      // Writes take the write lock, while GetProperty reads without one.
      using(Locks.UsingWriteLock())
        myProperties.PutData((Key<object>)propertyName, propertyValue);
    }

    public IProject GetProjectByName(string name)
    {
      var projects = ProjectsCollection.GetProjectsByName(name);
      // Name lookups can match several projects; the first match is returned, or null when none
      // matches.
      return projects.FirstOrDefault();
    }

    public ICollection<IProject> GetTopLevelProjects()
    {
      // Returns an array copy, so later changes to the collection do not show in the result.
      return ProjectsCollection.GetTopLevelProjects().ToArray();
    }

    public void RemoveProjectImpl(IProject project)
    {
      // Projects not in the collection are ignored. Closing goes through ProjectManager only if
      // that component is available, and it runs inside a batch change cookie.
      if (!ProjectsCollection.ContainsProject(project))
        return;

      using (new ProjectModelBatchChangeCookie( this, SimpleTaskExecutor.Instance))
      {
        var projectManager = this.TryGetComponent<ProjectManager>();
        if (projectManager != null)
          projectManager.CloseProject(project);
      }
    }

    public IProjectFile SolutionFile
    {
      get
      {
        // Read under the monitor of this object.
        lock (this)
          return mySolutionFile;
      }
    }

    public void UpdateOutputAssemblies()
    {
      using(Locks.UsingWriteLock())
      {
        // Collects the output assembly path of every project that has one and commits them all to
        // the file system tracker in one call, under the write lock.
        List<FileSystemPath> pathsToCommit = new List<FileSystemPath>();

        var allProjects = GetAllProjects();
        foreach (IProject project in allProjects)
        {
          IAssemblyFile outputAssemblyFile = project.GetOutputAssemblyFile();
          if (outputAssemblyFile != null)
            pathsToCommit.Add(outputAssemblyFile.Location);
        }

        FileSystemTracker.CommitChanges(pathsToCommit.ToArray());
      }
    }

    public IProject SolutionProject
    {
      get { return mySolutionProject; }
    }

    public void PutData<T>(Key<T> key, T val) where T : class
    {
      myUserDataHolder.PutData(key, val);
    }

    public T GetData<T>(Key<T> key) where T : class
    {
      return myUserDataHolder.GetData(key);
    }

    IEnumerable<KeyValuePair<object, object>> IUserDataHolder.EnumerateData()
    {
      return myUserDataHolder.EnumerateData();
    }

    public bool IsValid()
    {
      return SolutionOwner.IsSolutionValid(this);
    }

    public void AssertIsValid()
    {
    }

    public ICollection<IProjectItem> FindProjectItemsByLocation(FileSystemPath location)
    {
      return Structure.FindProjectItems(location).AsReadOnly<IProjectItem>();
    }

    public ICollection<IProject> GetAllProjects()
    {
      return ProjectsCollection.GetAllProjects().ToList();
    }

    internal void RemoveTopLevelProject(IProject project)
    {
      // Removal updates Structure before the collection, and adding goes the other way, so
      // Structure knows a project only while the collection holds it.
      Structure.OnProjectItemRemoved(project);
      ProjectsCollection.RemoveProject(project);
    }

    public void AddTopLevelProject(IProject project)
    {
      ProjectsCollection.AddProject(project);
      Structure.OnProjectItemAdded(project);
    }

    public void Dispose()
    {
      if (myIsDisposed)
        throw new InvalidOperationException("Solution has already been disposed of");

      myChangeManager.UnregisterChangeProvider(this);
      myIsDisposed = true;
    }

    public override string ToString()
    {
      return GetType().Name + "(Name : " + Name + ")";
    }

    [CanBeNull]
    public static FileSystemPath SolutionSettingsLegacyPath(ISolution solution,
                                                      XmlExternalizationScope scope,
                                                      IApplicationDescriptor applicationDescriptor)
    {
        try
        {
          // Returns null for a relative solution path, and also on any exception, which is logged.
          // For C:\Work\App.sln, product Prod version 6.1 and Solution scope, the file is
          // C:\Work\App.6.1.Prod; User scope gives App.6.1.Prod.user.
          if (!solution.SolutionFilePath.IsAbsolute)
            return null;

          string solutionName = solution.SolutionFilePath.NameWithoutExtension;
          Version productVersion = applicationDescriptor.ProductVersion;
          return solution.SolutionFilePath.Directory.Combine(string.Format("{0}.{2}.{3}{1}", solutionName, GetSolutionOrProjectLegacySettingsFileSuffix(scope, applicationDescriptor), productVersion.Major, productVersion.Minor));
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        } 

        return null;
    }

    public void Dump(TextWriter to)
    {
      using(Locks.UsingReadLock())
      {
          // Projects and then assemblies are written sorted by name, each followed by a blank
          // line, all under one read lock.
          foreach (var project in GetTopLevelProjects().OrderBy(p => p.Name))
          {
            project.Dump(to);
            to.WriteLine();
          }

          foreach (var assembly in GetAllAssemblies().OrderBy(a => a.Name))
          {
            assembly.Dump(to);
            to.WriteLine();
          }
      }
    }

    [NotNull]
    public static IProperty<FileSystemPath> GetSolutionSettingsStoragePath([NotNull] Lifetime lifetime,
                                                                     [NotNull] SolutionFileLocationLive location,
                                                                     XmlExternalizationScope scope)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (location == null)
        throw new ArgumentNullException("location");

      // Starts as null and, for the lifetime, is recomputed whenever the solution file location
      // changes.
      var settingsStoragePathProperty = new Property<FileSystemPath>(lifetime, "SolutionSettingsStorage" + scope, null);

      location.SolutionFileLocation.FlowInto(lifetime, settingsStoragePathProperty, pathSolutionFile =>
      {
          // A null, empty or relative location gives null. For App.sln with Solution scope, the
          // extension becomes "sln" plus the storage suffix, giving App.sln.<storage extension>;
          // User scope appends ".user" as well.
          if (pathSolutionFile.IsNullOrEmpty() || !pathSolutionFile.IsAbsolute)
            return null;

          return pathSolutionFile.ChangeExtension(pathSolutionFile.ExtensionNoDot +
                                                        GetSolutionOrProjectSettingsStorageFileSuffix(scope));
      });

      return settingsStoragePathProperty;
    }

    public static string GetSolutionOrProjectLegacySettingsFileSuffix(XmlExternalizationScope scope, IApplicationDescriptor applicationDescriptor)
    {
      var builder = new StringBuilder();

      // Starts with '.' and the product name. Solution scope adds nothing and User adds ".user".
      // Any other scope is logged as an error but still yields ".<scope>.user" instead of
      // throwing.
      builder.Append('.').Append(applicationDescriptor.ProductName);

      // scope suffixes
      switch (scope)
      {
        case XmlExternalizationScope.Solution:
          break;
        case XmlExternalizationScope.User:
          {
            builder.Append('.').Append("user");
            break;
          }
        default:
          Logger.LogException(new ArgumentOutOfRangeException("scope", scope, "This Settings Scope is not valid for a solution/project settings file."));
          builder.Append('.').Append(scope);
          builder.Append('.').Append("user");
          break;
      }

      return builder.ToString();
    }

    public static string GetSolutionOrProjectSettingsStorageFileSuffix(XmlExternalizationScope scope)
    {
      var builder = new StringBuilder();

      // Same scope rules as the legacy suffix, but based on the settings storage file extension
      // instead of the product name.
      builder.Append('.').Append(XmlFileSettingsStorage.SettingsStorageFileExtension);

      // scope suffixes
      switch (scope)
      {
        case XmlExternalizationScope.Solution:
          break;
        case XmlExternalizationScope.User:
        {
          builder.Append('.').Append("user");
          break;
        }
        default:
          Logger.LogException(new ArgumentOutOfRangeException("scope", scope, "This Settings Scope is not valid for a solution/project settings file."));
          builder.Append('.').Append(scope);
          builder.Append('.').Append("user");
          break;
      }

      return builder.ToString();
    }


    public void Accept(ProjectVisitor visitor)
    {
      visitor.VisitSolution(this);
    }

    public IProjectElement FindElementByPersistentID(string persistentID)
    {
      return ProjectUtil.FindProjectElementByPersistentID(this, persistentID);
    }

    public void InitializationCompleted()
    {
        // Services are resolved here, not in the constructor, because they come from
        // SolutionInstance's container, which exists only after construction.
        AssemblyCollection = SolutionInstance.SolutionComponentContainer.GetComponent<IAssemblyCollection>();
        FileSystemTracker = SolutionInstance.SolutionComponentContainer.GetComponent<IFileSystemTracker>();
        ProjectManager = SolutionInstance.SolutionComponentContainer.GetComponent<ProjectManager>();

        myOpenFinished = true;

        // A SolutionFile is created only for an absolute solution path; otherwise it stays unset.
        if (SolutionFilePath.IsAbsolute)
            mySolutionFile = ((ProjectImpl) mySolutionProject).DoCreateFile(SolutionFilePath);
    }
  }
}
