/*
 * Keeps a per-project pair of observable location properties in step with the project model. The
 * watcher subscribes to change notifications and walks each project model change for its solution.
 * For every added or moved-in project, or added project file that is its project's own file, it
 * pushes the project's current location and project file location into that project's
 * ProjectLocationLive component. ProjectLocationLive seeds both properties in its constructor and
 * afterwards lets only SetLocations write them.
 */
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using StandardPreconditions = JetBrains.DataFlow.StandardPreconditions;
using JetBrains.ProjectModel.Properties;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  [SolutionComponent]
  public class ProjectFileLocationLiveWatcher
  {
    private readonly IShellLocks myLocks;
    private readonly ISolution mySolution;

    public ProjectFileLocationLiveWatcher(Lifetime lifetime, ChangeManager changemanager, IShellLocks locks, ISolution solution)
    {
      mySolution = solution;
      myLocks = locks;
      // The subscription is tied to the given lifetime, so notifications stop when that lifetime
      // ends.
      changemanager.Changed2.Advise(lifetime, OnFUpdatePath);
    }

    /// <summary>
    /// Runs under a read lock. A project's stored locations are refreshed when the project is added
    /// or moved in, or when the added file is that project's own project file.
    /// </summary>
    private void OnFUpdatePath(ChangeEventArgs args)
    {
      myLocks.ExecuteWithReadLock(() =>
        {
        // Null when the change map holds no project model change for this solution; such
        // notifications are ignored.
        var change = args.ChangeMap.GetChange<ProjectModelChange>(mySolution);
        if (change != null)
        {
          // The recursive visit reaches nested deltas, such as a project under a solution folder
          // or a file inside a project, and checks each of them.
          change.VisitDeltasRecursively(deltaChange =>
            {
            if (deltaChange.ContainsChangeType(ProjectModelChangeType.ADDED) || deltaChange.ContainsChangeType(ProjectModelChangeType.MOVED_IN))
            {
              var project = deltaChange.ProjectModelElement as IProject;
              if (project != null)
                UpdateProjectLocationLive(project);
              IProjectFile file = deltaChange.ProjectModelElement as IProjectFile;
              if (file != null)
              {
                var project1 = file.GetProject();
                // ReferenceEquals limits the refresh to the project's own project file; any other
                // file added to the project is ignored.
                if (project1 != null && ReferenceEquals(project1.ProjectFile, file))
                  UpdateProjectLocationLive(project1);
              }
            }
          });
        }
      });
    }

    private static void UpdateProjectLocationLive([NotNull] IProject project)
    {
      // Projects that lack this component are skipped.
      var live = project.TryGetComponent<ProjectLocationLive>();
      if (live != null)
      {
        live.SetLocations(project.Location, project.ProjectFileLocation);
      }
    }
  }

  [ProjectComponent]
  public class ProjectLocationLive
  {
    [NotNull]
    public readonly IProperty<FileSystemPath> ProjectFileLocation;

    [NotNull]
    public readonly IProperty<FileSystemPath> ProjectLocation;

    [NotNull]
    public readonly IProject Project;

    /// <summary>
    /// Must be passed to SetValue for writes to the read-only properties to be accepted.
    /// </summary>
    private readonly StandardPreconditions.ReadonlyToken myReadonlyToken;

    /// <summary>
    /// Both properties are read-only to everyone except the token holder, so only SetLocations can
    /// change them; the initial values are read under a read lock.
    /// </summary>
    public ProjectLocationLive(Lifetime lifetime, IShellLocks locks, IProject project)
    {
      Project = project;
      myReadonlyToken = new StandardPreconditions.ReadonlyToken("Updated from Project");
      ProjectFileLocation = new Property<FileSystemPath>(lifetime, "ProjectFileLocation").EnsureReadonly(myReadonlyToken);
      ProjectLocation = new Property<FileSystemPath>(lifetime, "ProjectLocation").EnsureReadonly(myReadonlyToken);
      locks.ExecuteWithReadLock(()=>SetLocations(Project.Location, Project.ProjectFileLocation));
    }

    public void SetLocations(FileSystemPath projectLocation, FileSystemPath projectFileLocation)
    {
      ProjectLocation.SetValue(projectLocation, myReadonlyToken);
      ProjectFileLocation.SetValue(projectFileLocation, myReadonlyToken);
    }
  }
}
