/*
 * Opens and closes the projects of a solution and keeps one component container per open project.
 * Opening walks a project and its nested projects parent-first. Each project either gets an
 * instance right away or through a UI-thread load task when a scheduler is given. Each instance
 * lives in a child lifetime of this manager, recorded in myProjects until it is closed. Closing
 * walks children before parents and posts a REMOVED delta before ending the project's lifetime.
 * The manager also subscribes to the solution's batch commits so that project folders whose file
 * set changed can refresh their watchers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Parts;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.Metadata.Utils;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Impl;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.ProjectModel
{
  [SolutionComponent]
  public class ProjectManagerBase : ProjectManager
  {
    private readonly Lifetime myLifetime;
    private readonly ISolution mySolution;
    private readonly IShellLocks myLocks;
    private readonly IComponentContainer myContainer;
    private readonly IPartsCatalogueSet myCatalogueSet;
    private readonly IAssemblyCollection myAssemblyCollection;
    private readonly PlatformManager myPlatformManager;
    private readonly IAssemblyFactory myAssemblyFactory;

    /// <summary>
    /// Maps each open project to the lifetime definition that ends its instance and the instance
    /// itself; entries are added in OpenProjectInstance and removed in CloseProjectInstance.
    /// </summary>
    private readonly Dictionary<IProject, Pair<LifetimeDefinition, ProjectInstance>> myProjects = new Dictionary<IProject, Pair<LifetimeDefinition, ProjectInstance>>();

    public ProjectManagerBase(Lifetime lifetime, IComponentContainer container,
      IPartsCatalogueSet catalogueSet, ISolution solution, IShellLocks locks, 
      IAssemblyCollection assemblyCollection, PlatformManager platformManager, IAssemblyFactory assemblyFactory)
    {
      myLifetime = lifetime;
      mySolution = solution;
      myLocks = locks;
      myContainer = container;
      myCatalogueSet = catalogueSet;
      myAssemblyCollection = assemblyCollection;
      myPlatformManager = platformManager;
      myAssemblyFactory = assemblyFactory;
      
      // The handler stays subscribed only for this manager's lifetime and is detached when that
      // lifetime ends.
      lifetime.AddBracket(
        () => mySolution.BatchChangeManager.BeforeChangesCommits += OnBeforeChangesCommits,
        () => mySolution.BatchChangeManager.BeforeChangesCommits -= OnBeforeChangesCommits);

      lifetime.AddAction(() => { });
    }

    protected IAssemblyCollection AssemblyCollection
    {
      get
      {
        return myAssemblyCollection;
      }
    }

    protected IAssemblyFactory AssemblyFactory
    {
      get
      {
        return myAssemblyFactory;
      }
    }

    protected IShellLocks Locks
    {
      get
      {
        return myLocks;
      }
    }

    protected PlatformManager PlatformManager
    {
      get
      {
        return myPlatformManager;
      }
    }

    protected IPartsCatalogueSet CatalogueSet
    {
      get
      {
        return myCatalogueSet;
      }
    }

    protected IComponentContainer Container
    {
      get
      {
        return myContainer;
      }
    }

    [NotNull]
    private ProjectInstance GetProjectInstance(IProject project)
    {
      Pair<LifetimeDefinition, ProjectInstance> projectInstance;
      // Only projects that went through OpenProjectInstance are found, so component queries on a
      // project that is not open throw.
      if (!myProjects.TryGetValue(project, out projectInstance))
      {
        throw new System.InvalidOperationException("Attempting to get project instance for non-existing project");
      }

      return projectInstance.Second;
    }
    
    private static void OnBeforeChangesCommits(BeforeChangesCommitsEventArgs args)
    {
      var visitor = new MyOnBeforeTransactionCommitsDeltaVisitor();
      // Every change in the committing batch is visited, so folder watchers are updated before the
      // commit goes through.
      var changes = args.ProjectModelBatchChange.GetChanges();
      foreach (var change in changes)
      {
        change.Accept(visitor);
      }
    }

    protected Pair<LifetimeDefinition, ProjectInstance> CreateProjectInstance(IProject project)
    {
      // The project lifetime is nested in the manager's, so ending the manager also ends every
      // project instance still open.
      var lifetimeDefinition = Lifetimes.Define(myLifetime, 
        string.Format("ProjectInstance.{0}", project.Name));

      var projectInstance = CreateProjectInstance(lifetimeDefinition.Lifetime, project);

      return Pair.Of(lifetimeDefinition, projectInstance);
    }

    /// <summary>
    /// Virtual so that derived managers can build their own ProjectInstance subtype.
    /// </summary>
    protected virtual ProjectInstance CreateProjectInstance(Lifetime projectInstanceLieftime, IProject project)
    {
      return new ProjectInstance(
        projectInstanceLieftime, myContainer, myCatalogueSet,
        project);
    }

    private void OpenProjectInstance(Pair<LifetimeDefinition, ProjectInstance> projectInstanceWithLifetime)
    {
      var projectInstance = projectInstanceWithLifetime.Second;
      var project = projectInstance.Project;

      Logger.LogMessage("OpenProjectInstance:{0}", project.Location);

      // Registered before components are composed, so the project is already known to
      // GetComponents while composition runs; adding a project that is already open throws on the
      // duplicate key.
      myProjects.Add(project, projectInstanceWithLifetime);

      project.IsOpened = true;
      // IsOpened is reset when the project lifetime ends, whether through CloseProjectInstance or
      // the manager's own lifetime ending.
      projectInstanceWithLifetime.First.Lifetime.AddAction(()=> project.IsOpened = false);

      // We need to do it here because constructions like "from project in solution.GetAllProjects() select project"
      // will open ALL projects in solution, however we want WinProjectTypeSpecificAssembliesEnsureFactors, which is created
      // right after project instance is opened to have project type specific properties set.
      var projectImpl = project as ProjectImpl;
      if (projectImpl != null)
        projectImpl.OpenImpl();

      // Composition runs last, after the project-specific setup done by OpenImpl.
      projectInstance.InitializeComponents();
    }

    private void CloseProjectInstance(IProject project)
    {
      Pair<LifetimeDefinition, ProjectInstance> projectInstanceWithLifetime;
      if (!myProjects.TryGetValue(project, out projectInstanceWithLifetime))
      {
        Logger.Fail("Attempting to close non-existing project");
      }

      // The REMOVED delta is posted while the project and its components are still alive.
      mySolution.BatchChangeManager.OnChange(((ProjectItemBase)project).GetChangeDelta(ProjectModelChangeType.REMOVED));

      try
      {
        // Ending the lifetime disposes the project and clears its container key, through the
        // actions registered in ProjectInstance.
        projectInstanceWithLifetime.First.Terminate();
      }
      finally
      {
        // When termination done lifetime removing itself is already dead, so it must be done manually 
        // and inside write lock to avoid race conditions. Also there was boblem with lock - for example
        // when we change project kind we close project inside write lock(transacted) and termination run in EDT, 
        // obviously deadlocing.

        using (myLocks.UsingWriteLock())
        {
          // The finally clause removes the entry even when termination throws, so the map does not
          // keep a dead instance.
          myProjects.Remove(project);
        }
      }
    }

    public override IEnumerable<T> GetComponents<T>(IProject project)
    {
      var projectInstance = GetProjectInstance(project);

      return projectInstance.ComponentContainer.GetComponents<T>();
    }

    private void OpenProjectsRecursive(IEnumerable<IProject> projects, ISolutionLoadTasksScheduler scheduler)
    {
      foreach (var project in projects)
      {
        EnqueueOpenProjectInstance(project, scheduler);
        // Parents are handled before their children, depth first, so a nested project is never
        // opened or queued ahead of the project that holds it.
        OpenProjectsRecursive(project.GetSubItems().OfType<IProject>(), scheduler);
      }
    }

    private void CloseProjectsRecursive(IEnumerable<IProject> projects)
    {
      // ToList takes a snapshot so the sequence is not enumerated while projects are being closed.
      foreach (var project in projects.ToList())
      {
        // Children are closed before their parent, the reverse of the opening order.
        CloseProjectsRecursive(project.GetSubItems().OfType<IProject>());
        CloseProjectInstance(project);
      }
    }

    public override void OpenProject(IProject project, ISolutionLoadTasksScheduler scheduler)
    {
      // Everything from construction to disposal of the cookie runs inside one batch-change scope
      // for the solution.
      using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
      {
        EnqueueOpenProjectInstance(project, scheduler);
        OpenProjectsRecursive(project.GetSubItems().OfType<IProject>(), scheduler);
      }
    }

    private void EnqueueOpenProjectInstance(IProject project, ISolutionLoadTasksScheduler scheduler)
    {
      // With a scheduler, opening is deferred to a synchronous UI-thread load task taken under the
      // write lock, and no ADDED delta is posted here; ProjectManagerInitializer posts those later
      // for top-level projects.
      if (scheduler != null)
        scheduler.EnqueueTask(new SolutionLoadTask("Open project instance", SolutionLoadTaskKinds.CallOnUIThreadSync, 
          () => { using (Locks.UsingWriteLock()) OpenProjectInstance(CreateProjectInstance(project)); }));
      else
      {
        // Without a scheduler, the project opens at once and its ADDED delta follows under a read
        // lock.
        OpenProjectInstance(CreateProjectInstance(project));
        using (Locks.UsingReadLock())
          project.GetSolution().BatchChangeManager.OnChange(((ProjectItemBase)project).GetChangeDelta(ProjectModelChangeType.ADDED));
      }
    }

    public override void CloseProject(IProject project)
    {
      using (new ProjectModelBatchChangeCookie(mySolution, SimpleTaskExecutor.Instance))
      {
        // Nested projects are closed first, then the project itself, inside one batch-change
        // scope.
        CloseProjectsRecursive(project.GetSubItems().OfType<IProject>());
        CloseProjectInstance(project);
      }
    }

    private class MyOnBeforeTransactionCommitsDeltaVisitor : RecursiveProjectModelChangeDeltaVisitor
    {
      /// <summary>
      /// Calls VisitDelta first, so the base visitor still handles this delta, then updates
      /// watchers only for project folders whose FileSetProperty changed.
      /// </summary>
      public override void VisitItemDelta(ProjectItemChange change)
      {
        VisitDelta(change);

        if (change.PropertyChangeSupport.IsPropertyChanged(typeof(FileSetProperty)))
        {
          var projectFolder = change.ProjectItem as ProjectFolderImpl;
          if (projectFolder != null)
          {
            projectFolder.UpdateWatchers();
          }
        }
      }
    }
  }
}
