/*
 * Queues a solution load task that runs once all files are calculated and raises a single
 * PROJECT_MODEL_CACHES_READY solution change, which carries an empty list of project model
 * changes. The change is published under the shell write lock and inside a batch change cookie,
 * through the solution's batch change manager, so listeners see it as part of a batch.
 */
using JetBrains.Application;
using JetBrains.Application.Progress;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Model2.Assemblies.Interfaces;
using JetBrains.ProjectModel.Tasks;
using JetBrains.ProjectModel.Transaction;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.ProjectModel.Impl
{
  [SolutionInstanceComponent]
  public class ProjectModelKickOff
  {
    public ProjectModelKickOff(ISolution solution,
        ISolutionLoadTasksScheduler scheduler,
        IModuleReferenceResolveManager moduleReferenceResolveManager,
        Lifetime lifetime, IShellLocks locks)
    {
      scheduler.EnqueueTask(new SolutionLoadTask("Kick off", SolutionLoadTaskKinds.AllFilesCalculated, () =>
      {
        // The write lock is taken first and the batch cookie is opened inside it, so the whole
        // batch, including its disposal, runs under the lock.
        using( locks.UsingWriteLock() )
        {
          using (new ProjectModelBatchChangeCookie(solution, SimpleTaskExecutor.Instance))
          {
            var change = new SolutionChange(EmptyList<ProjectModelChange>.InstanceList, solution,
                                            ProjectModelChangeType.PROJECT_MODEL_CACHES_READY);
            ProjectModelChangeUtil.OnChange(solution.BatchChangeManager, change);
          }
        }
      }));
    }
  }
}
