/*
 * Tracks the single current solution for an owner: it builds a solution instance and queues its
 * load work on the scheduler, and it closes the solution once every close handler agrees. The
 * current instance and the solution field are set during creation and load and cleared together on
 * close; IsSolutionValid compares against the instance. Subclasses supply the factories and can
 * react through SolutionReady once loading reaches that queued step.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Parts;
using JetBrains.Application.Progress;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Properties;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  public abstract class SolutionManagerBase : ISolutionOwner
  {
    [NotNull] private readonly IEnumerable<IQuerySolutionCloseHandler> mySolutionCloseHandlers;
    [NotNull] private readonly IPartsCatalogueSet myCatalogueSet;
    [NotNull] protected readonly IComponentContainer ComponentContainer;
    [NotNull] private readonly ProductConfigurations myProductConfigurations;
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] protected readonly ISolutionLoadTasksScheduler myScheduler;

    public SolutionLoadStates SolutionLoadState { get; set; }

    protected IShellLocks Locks { get; private set; }

    [CanBeNull]
    protected SolutionInstance CurrentSolutionInstance { set; get; }

    public abstract bool IsRealSolutionOwner { get; }
    public abstract ProjectPropertiesFactory ProjectPropertiesFactory { get; }
    public abstract ProjectFlavoursFactory ProjectFlavoursFactory { get; }

    private ISolution mySolution;
    public ISolution CurrentSolution { get { return mySolution; } }

    protected SolutionManagerBase([NotNull] IShellLocks locks, [NotNull] IEnumerable<IQuerySolutionCloseHandler> solutionCloseHandlers, [NotNull] IPartsCatalogueSet catalogueSet, [NotNull] IComponentContainer componentContainer, [NotNull] ProductConfigurations productConfigurations, [NotNull] Lifetime lifetime, [NotNull] ISolutionLoadTasksScheduler scheduler)
    {
      myScheduler = scheduler;
      myLifetime = lifetime;
      myProductConfigurations = productConfigurations;
      ComponentContainer = componentContainer;
      myCatalogueSet = catalogueSet;
      Locks = locks;

      mySolutionCloseHandlers = solutionCloseHandlers;
    }


    protected bool CloseSolutionInstance(SolutionInstance instance)
    {
      using (Locks.UsingWriteLock())
      {
      }

      // canClose starts true, so if a handler throws, the finally blocks still tear the solution
      // down and reset state before the exception propagates.
      var canClose = true;
      try
      {
        canClose = QuerySolutionClose(instance.Solution);
      }
      finally
      {
        try
        {
          if (canClose)
          {
            // Teardown order: clear queued load tasks, close the instance, then dispose the
            // solution while holding the write lock.
            myScheduler.ClearTasks();
            instance.CloseSolutionInstance();

            using (Locks.UsingWriteLock())
            {
              instance.Solution.Dispose();
            }
          }
        }
        finally
        {
          // Runs whether or not teardown threw, so once the handlers agree the owner always ends
          // with no current solution.
          if (canClose)
          {
            SolutionLoadState = SolutionLoadStates.Closed;
            CurrentSolutionInstance = null;
            mySolution = null;
          }
        }
      }

      // Returns false when a handler refused, so callers can tell a vetoed close from a
      // completed one.
      return canClose;
    }

    private bool QuerySolutionClose([NotNull] ISolution solution)
    {
      // All stops at the first handler that returns false, so later handlers are not asked; with
      // no handlers registered the close is allowed.
      return mySolutionCloseHandlers.All(x => x.QuerySolutionClose(solution));
    }

    public bool IsSolutionValid(ISolution solution)
    {
      // Reference comparison: a solution is valid only while its instance is the current one, so a
      // closed or different solution fails even if it is equal by value.
      return CurrentSolutionInstance != null && ReferenceEquals(CurrentSolutionInstance.Solution, solution);
    }

    protected SolutionInstance CreateSolutionInstance(SolutionElement solutionElement)
    {
      var solutionInstance = SolutionInstance.CreateSolutionInstance(myCatalogueSet, ComponentContainer, solutionElement, myProductConfigurations, myScheduler);
      CurrentSolutionInstance = solutionInstance;
      ((SolutionElement)solutionElement).SolutionInstance = solutionInstance;

      myScheduler.ResetTime();
      // Three tasks are queued in this order: opening the container, which also publishes the
      // element as CurrentSolution, then SolutionReady, then marking the state Synchronized.
      // CurrentSolution keeps its previous value until the first task runs.
      myScheduler.EnqueueTask(new SolutionLoadTask("Create solution container", SolutionLoadTaskKinds.SolutionContainer,
        delegate
        {
          using (Locks.UsingReadLock())
          {
            mySolution = solutionElement;
            solutionInstance.OpenSolution(this);
            solutionElement.InitializationCompleted();
          }
        }));

      myScheduler.EnqueueTask(new SolutionLoadTask("Solution load done", SolutionLoadTaskKinds.Done, () => SolutionReady(solutionInstance)));
      myScheduler.EnqueueTask(new SolutionLoadTask("Solution load done", SolutionLoadTaskKinds.Done,
        () => { SolutionLoadState = SolutionLoadStates.Synchronized; }));

      myScheduler.DispatchTasks(false);

      return solutionInstance;
    }


    /// <summary>
    /// Hook run by the second queued load task, after the solution container is opened; the base
    /// does nothing.
    /// </summary>
    protected virtual void SolutionReady([NotNull] SolutionInstance solutionInstance)
    {
    }
  }
}
