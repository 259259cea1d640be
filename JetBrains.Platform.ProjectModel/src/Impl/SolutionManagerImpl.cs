/*
 * Provides the shell-level solution manager that creates, opens and closes one solution at a time
 * and feeds timestamp changes to the change manager. Each way of obtaining a SolutionElement
 * builds the element and lets the base class create and schedule its instance. It then registers
 * the manager as a dependency of the element with the change manager; closing removes that
 * dependency only if the close went through. As a change provider, Execute bumps the in-memory
 * stamps of solution files affected by a project-model change.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Standalone;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ProjectModel.Transaction;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  [ShellComponent(ProgramConfigurations.SYNELIO_BACKEND_AND_REMOTE | ProgramConfigurations.COMMAND_LINE)]
  public class SolutionManagerImpl : SolutionManagerBase, IChangeProvider, ISolutionManager
  {
    [NotNull] protected readonly ChangeManager myChangeManager;

    [NotNull] private readonly PlatformManager myPlatformManager;
    [NotNull] private readonly ProjectPropertiesFactory myProjectPropertiesFactory;
    [NotNull] private readonly ProjectFlavoursFactory myProjectFlavoursFactory;

    public IProjectImporter ProjectImporter { get; private set; }

    public SolutionManagerImpl(Lifetime lifetime, [NotNull] IPartsCatalogueSet catalogueSet, [NotNull] IComponentContainer componentContainer,
      [NotNull] ChangeManager changeManager, [NotNull] IProjectImporter projectImporter,
      [NotNull] IShellLocks locks, [NotNull] PlatformManager platformManager, [NotNull] ProductConfigurations productConfigurations, [NotNull] IEnumerable<IQuerySolutionCloseHandler> solutionCloseHandlers,
      [NotNull] ProjectPropertiesFactory projectPropertiesFactory, [NotNull] ProjectFlavoursFactory projectFlavoursFactory,
      [NotNull] ISolutionLoadTasksScheduler scheduler)
      : base(locks, solutionCloseHandlers, catalogueSet, componentContainer, productConfigurations, lifetime, scheduler)
    {
      myProjectPropertiesFactory = projectPropertiesFactory;
      myProjectFlavoursFactory = projectFlavoursFactory;

      myChangeManager = changeManager;
      ProjectImporter = projectImporter;
      myPlatformManager = platformManager;

      // Registering with the lifetime and adding the close action ties both to this component's
      // lifetime; when it ends, a solution that is still open gets closed.
      changeManager.RegisterChangeProvider(lifetime, this);

      lifetime.AddAction(() =>
      {
        if (CurrentSolution != null)
          CloseSolution(CurrentSolution);
      });
    }


    public override bool IsRealSolutionOwner
    {
      get { return true; }
    }

    public override ProjectPropertiesFactory ProjectPropertiesFactory
    {
      get { return myProjectPropertiesFactory; }
    }

    public override ProjectFlavoursFactory ProjectFlavoursFactory
    {
      get { return myProjectFlavoursFactory; }
    }

    [NotNull]
    protected PlatformManager PlatformManager
    {
      get { return myPlatformManager; }
    }

    [NotNull]
    protected ChangeManager ChangeManager
    {
      get { return myChangeManager; }
    }

    public object Execute(IChangeMap changeMap)
    {
      var result = new List<TimestampChangedEventArgs>();
      var currentSolution = CurrentSolution;
      if (currentSolution != null)
      {
        // Only changes recorded for the current solution count; with none, the provider reports no
        // change.
        var solutionModelChanges = changeMap.GetChange<ProjectModelChange>(currentSolution);
        if (solutionModelChanges == null)
          return null;

        foreach (IProjectFile file in solutionModelChanges.GetAffectedSolutionFiles())
        {
          var timestamp = file.LastInMemoryModificationStamp;
          // Each affected file's stamp advances by one, wrapping rather than throwing on overflow,
          // and the event carries the old value: a stamp of 5 becomes 6 and the args hold 5.
          file.LastInMemoryModificationStamp = unchecked(timestamp + 1);
          result.Add(new TimestampChangedEventArgs(file, timestamp));
        }
      }

      // Null, rather than an empty TimestampChange, when there is no solution or no affected
      // files.
      return result.Count > 0 ? new TimestampChange(result) : null;
    }

    public SolutionElement CreateSolution(FileSystemPath solutionFilePath)
    {
      var solutionElement = new SolutionElement(solutionFilePath, this, myChangeManager, Locks, myPlatformManager);
      CreateSolutionInstance(solutionElement);

      myChangeManager.AddDependency(this, solutionElement);

      return solutionElement;
    }

    public SolutionElement OpenExistingSolution(FileSystemPath solutionFilePath)
    {
      var solutionElement = new SolutionElement(solutionFilePath, this, myChangeManager, Locks, myPlatformManager);

      // When the importer rejects the file, no instance is created and no dependency is added, and
      // callers get null.
      if (!ProjectImporter.ImportSolution(solutionElement))
        return null;

      CreateSolutionInstance(solutionElement);

      myChangeManager.AddDependency(this, solutionElement);

      return solutionElement;
    }

    public SolutionElement CreateSolutionWithCustomProcess([NotNull] FileSystemPath solutionFilePath, [NotNull] Action<SolutionElement> creator)
    {
      var solutionElement = new SolutionElement(solutionFilePath, this, myChangeManager, Locks, myPlatformManager);

      // The creator runs before the instance is created, so it fills the element before any load
      // tasks are queued.
      creator(solutionElement);

      CreateSolutionInstance(solutionElement);

      myChangeManager.AddDependency(this, solutionElement);

      return solutionElement;
    }

    public bool CloseSolution(ISolution solution)
    {
      // The solution must be the current one; the close itself always acts on
      // CurrentSolutionInstance rather than on the passed solution.
      if (!IsSolutionValid(solution))
        Assertion.Fail("Can not close solution because it is not currently opened");
      var closed = CloseSolutionInstance(CurrentSolutionInstance);

      // A vetoed close keeps the dependency, since the solution stays open.
      if (closed)
        myChangeManager.RemoveDependency(this, solution);

      return closed;
    }

    ISolution ISolutionManager.OpenExistingSolution(FileSystemPath solutionFilePath)
    {
      return OpenExistingSolution(solutionFilePath);
    }

    ISolution ISolutionManager.OpenNewSolution(FileSystemPath solutionFilePath)
    {
      return CreateSolution(solutionFilePath);
    }

    public IEnumerable<ISolution> GetSolutions()
    {
      // Zero or one solution, matching the single current solution.
      return CurrentSolution == null ? new ISolution[0] : new[] {CurrentSolution};
    }

    public IProject OpenExistingProject(SolutionElement solution, FileSystemPath projectFilePath)
    {
      IProject project;
      // The project is added inside a ProjectModelBatchChangeCookie scope on the solution, which
      // is disposed when AddProject returns or throws.
      using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
        project = ProjectImporter.AddProject(solution, projectFilePath);
      return project;
    }
  }
}
