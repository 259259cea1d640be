/*
 * Builds and owns the component containers for one opened solution and the lifetime they are
 * created with. The factory runs the private constructor, which builds an instance container
 * chained to the parent container and a solution container chained to the instance container. It
 * then composes the instance container through OpenSolutionInstance. OpenSolution must be called
 * next: it composes the solution container and sends ADDED, then
 * PROJECT_STRUCTURE_AND_COMPONENTS_READY, through the solution's batch change manager.
 * CloseSolutionInstance sends REMOVED and then terminates the lifetime. The static helpers reach
 * the instance by casting an ISolution to SolutionElement.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.Application.Progress;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Assemblies.Impl;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public sealed class SolutionInstance
  {
    /// <summary>
    /// Returns an instance whose instance-level container is already composed and whose
    /// ModuleReferenceResolveManager is set; the solution-level container stays uncomposed until
    /// OpenSolution.
    /// </summary>
    public static SolutionInstance CreateSolutionInstance(IPartsCatalogueSet catalogueSet,
      IComponentContainer parentContainer, SolutionElement solution, ProductConfigurations productConfigurations,
      ISolutionLoadTasksScheduler scheduler)
    {
      var instance = new SolutionInstance(catalogueSet, parentContainer, solution, productConfigurations);
      instance.OpenSolutionInstance(scheduler);
      return instance;
    }

    public ComponentContainer SolutionComponentContainer { get; private set; }
    public ComponentContainer InstanceComponentContainer { get; private set; }
    public Lifetime Lifetime
    {
      get { return myLifetimeDefinition.Lifetime; }
    }

    public SolutionElement Solution { get; private set; }
    public IModuleReferenceResolveManager ModuleReferenceResolveManager { get; private set; }

    private readonly LifetimeDefinition myLifetimeDefinition;

    /// <summary>
    /// Builds both containers without composing them. The solution container chains to the instance
    /// container, which chains to the parent, so solution-level components can depend on
    /// instance-level and parent components but not the other way round.
    /// </summary>
    private SolutionInstance(IPartsCatalogueSet catalogueSet, IComponentContainer parentContainer,
      SolutionElement solution, ProductConfigurations productConfigurations)
    {
      // The lifetime is rooted in the eternal lifetime, so it ends only through
      // myLifetimeDefinition.Terminate in CloseSolutionInstance.
      myLifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance, "SolutionInstanceBase")
        .EnsureEverTerminated_SingleThreaded("SolutionInstanceBase");
      Solution = solution;

      // The solution and its BatchChangeManager are injected so instance-level components can
      // receive them as dependencies, and parts are filtered by the guessed program configuration.
      var instanceComponentContainer = new CatalogueComponentContainer<SolutionInstanceComponentAttribute>(Lifetime, "SolutionInstanceContainer", catalogueSet)
        .Filter(new ProgramConfigurationPartFilter(productConfigurations.GuessProgramConfiguration()))
        .Inject(solution)
        .Inject(solution.BatchChangeManager)
        .ChainTo(parentContainer);
      SolutionComponentContainer = new CatalogueComponentContainer<SolutionComponentAttribute>(Lifetime, "SolutionContainer", catalogueSet)
        .Filter(new ProgramConfigurationPartFilter(productConfigurations.GuessProgramConfiguration()))
        .ChainTo(instanceComponentContainer);
      InstanceComponentContainer = instanceComponentContainer;
    }

    private void OpenSolutionInstance(ISolutionLoadTasksScheduler scheduler)
    {
      // The scheduler is injected before Compose so that components built during composition can
      // receive it.
      InstanceComponentContainer.Inject(scheduler);
      InstanceComponentContainer.Compose();
      // Read only after Compose, because the component exists only once the container is composed.
      ModuleReferenceResolveManager = InstanceComponentContainer.GetComponent<ModuleReferenceResolveManager>();
    }

    public void OpenSolution(ISolutionOwner solutionOwner)
    {
      // The owner is injected before Compose for the same reason the scheduler is injected first
      // in OpenSolutionInstance.
      SolutionComponentContainer.Inject(solutionOwner);
      SolutionComponentContainer.Compose();
      var changeManager = Solution.BatchChangeManager;

      // run Solution.ChangeType.Added and let all components up to parent container read it 
      using (new ProjectModelBatchChangeCookie(Solution, SimpleTaskExecutor.Instance))
      {
        ProjectModelChangeUtil.OnChange(changeManager, new SolutionChange(ProjectModelChange.EMPTY_DELTAS,
                                                                   Solution, ProjectModelChangeType.ADDED));
      }

      // Clears the resolve manager's cache after the ADDED batch has closed and before readiness
      // is announced.
      ModuleReferenceResolveManager.ResetCache();

      // Sent outside any batch cookie, after ADDED has been fully delivered, so listeners see the
      // two changes in this order.
      ProjectModelChangeUtil.OnChange(changeManager, new SolutionChange(EmptyList<ProjectModelChange>.InstanceList, Solution,
                                                                 ProjectModelChangeType.PROJECT_STRUCTURE_AND_COMPONENTS_READY));
    }

    public void CloseSolutionInstance()
    {
      using (new ProjectModelBatchChangeCookie(Solution, SimpleTaskExecutor.Instance))
      {
        ProjectModelChangeUtil.OnChange(Solution.BatchChangeManager,
                                        new SolutionChange(ProjectModelChange.EMPTY_DELTAS, Solution,
                                                    ProjectModelChangeType.REMOVED));
      }
      // The lifetime ends after the cookie has delivered the REMOVED change to the components.
      myLifetimeDefinition.Terminate();
    }

    /// <summary>
    /// A solution that is not a SolutionElement makes the cast throw InvalidCastException; a null
    /// solution throws ArgumentNullException before the cast.
    /// </summary>
    public static IComponentContainer GetContainer([NotNull] ISolution solution)
    {
      if (solution == null) throw new ArgumentNullException("solution");

      SolutionInstance instance = ((SolutionElement) solution).SolutionInstance;
      return instance.SolutionComponentContainer;
    }

    /// <summary>
    /// Follows the same cast rule as GetContainer; the lifetime returned ends when
    /// CloseSolutionInstance terminates it.
    /// </summary>
    public static Lifetime GetLifetime([NotNull] ISolution solution)
    {
      if (solution == null) throw new ArgumentNullException("solution");

      SolutionInstance instance = ((SolutionElement) solution).SolutionInstance;
      return instance.Lifetime;
    }
  }
}
