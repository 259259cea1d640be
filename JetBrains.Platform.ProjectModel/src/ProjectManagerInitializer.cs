/*
 * Drives the project set of a solution for the solution's lifetime. On construction it opens every
 * top-level project, together with its nested projects, through the ProjectManager. It then queues
 * a task that posts an ADDED delta for each top-level project. When the lifetime ends, it closes
 * the top-level projects under a write lock, one at a time.
 */
using System.Linq;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  [SolutionComponent]
  public class ProjectManagerInitializer
  {
    public ProjectManagerInitializer(Lifetime lifetime, ISolution solution, ProjectManager projectManager, IShellLocks locks, ProjectModelElementPointerManager doNotRemove, ISolutionLoadTasksScheduler scheduler)
    {
      // Opening first means the open tasks are queued on the scheduler before the ADDED
      // notification task.
      OpenTopLevelProjects(solution, projectManager, scheduler);
      // Closing is tied to the component's lifetime, so the projects opened here are closed when
      // the solution's component lifetime ends.
      lifetime.AddAction(() => CloseTopLevelProjects(solution, projectManager, locks));

      ScheduleRaiseAllProjectsAdded(solution, locks, scheduler);
    }


    private static void ScheduleRaiseAllProjectsAdded(ISolution solution, IShellLocks locks, ISolutionLoadTasksScheduler scheduler)
    {
      // Runs as a FireProjectItemsAdded load task, one ADDED delta per top-level project, taken
      // under a read lock; nested projects get no separate delta from this task.
      scheduler.EnqueueTask(new SolutionLoadTask("Raise All Projects Added", SolutionLoadTaskKinds.FireProjectItemsAdded, () =>
                                                                                                                            {
                                                                                                                              using (locks.UsingReadLock())
                                                                                                                              {
                                                                                                                                foreach (var project in solution.GetTopLevelProjects())
                                                                                                                                {
                                                                                                                                  solution.BatchChangeManager.OnChange(((ProjectItemBase)project).GetChangeDelta(ProjectModelChangeType.ADDED));
                                                                                                                                }
                                                                                                                              }
                                                                                                                            }));
    }

    private static void OpenTopLevelProjects(ISolution solution, ProjectManager projectManager, ISolutionLoadTasksScheduler scheduler)
    {
      foreach (var project in solution.GetTopLevelProjects())
      {
        projectManager.OpenProject(project, scheduler);
      }
    }

    private static void CloseTopLevelProjects(ISolution solution, ProjectManager projectManager, IShellLocks locks)
    {
      // One write lock covers the whole loop, so no other writer sees a partly closed solution.
      using (locks.UsingWriteLock())
      {
        // ToList snapshots the projects so the sequence is not re-enumerated while they are
        // closed.
        foreach (var project in solution.GetTopLevelProjects().ToList())
        {
          try
          {
            projectManager.CloseProject(project);
          }
          catch (System.Exception e)
          {
            // A failure is logged and the loop moves on, so one project that fails to close does
            // not keep the rest open.
            Logger.LogException(e);
          }
        }
      }
    }
  }
}
