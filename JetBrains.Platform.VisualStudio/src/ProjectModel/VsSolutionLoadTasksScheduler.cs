/*
 * Runs queued solution load tasks either in a loop on the calling thread or, in background mode,
 * one task per read-lock callback, each callback scheduling the next. DispatchTasks starts the
 * run, and Pause stops it at the next fetch. An exception from a task is logged and does not end
 * the run.
 */
using JetBrains.Application;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Util;

namespace JetBrains.VsIntegration.ProjectModel
{
  [ShellComponent]
  public class VsSolutionLoadTasksScheduler: SolutionLoadTasksSchedulerSync
  {
    private bool myIsStarted;

    public VsSolutionLoadTasksScheduler(IShellLocks locks) : base(locks) {}

    public override void DispatchTasks(bool background)
    {
      myIsStarted = true;
      DispatchInternal(background);
    }

    void DispatchInternal(bool background)
    {
      ExecuteTasks(background);
    }

    void ExecuteTasks(bool background)
    {
      if (!background)
      {
        SolutionLoadTask task;
        while (myIsStarted && ((task = FetchTaskFromQueue()) != null))
        {
          try
          {
            ExecuteOneTask(task);
          }
          catch (System.Exception e)
          {
            Logger.LogException(e);
          }
        }
      }
      else
      {
        RunTask(() => myLocks.ExecuteOrQueueReadLock("VsTaskBody::DoWork", () =>
        {
          SolutionLoadTask task;
          if (myIsStarted && ((task = FetchTaskFromQueue()) != null))
          {
            try
            {
              ExecuteOneTask(task);
            }
            catch (System.Exception e)
            {
              Logger.LogException(e);
            }
            // The next task is queued only after this one has finished, so the chain ends once the
            // queue is empty or Pause has cleared the flag.
            ExecuteTasks(true);
          }
        }));
      }
    }

    /// <summary>
    /// Runs the action at once on the calling thread; overrides can run it some other way.
    /// </summary>
    protected virtual void RunTask(System.Action actionToExecute)
    {
      actionToExecute();
    }

    protected override void Pause()
    {
      Logger.LogMessage(LoggingLevel.INFO, "Load task: Pause");
      myIsStarted = false;
    }
  }
}
