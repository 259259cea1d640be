/*
 * Schedules solution-load work as prioritised queues of named tasks and measures how long each
 * kind of task takes. The base scheduler keeps one FIFO queue per task kind and always takes from
 * the lowest-numbered queue that isn't empty, so a lower kind value runs first. Wait tasks let
 * processing pause at a chosen point until ResumeWaitTask is called; a resume that arrives before
 * its wait task runs is remembered, and the wait is then skipped. The synchronous scheduler drains
 * the queues on the calling thread, logs failing tasks and carries on, and accumulates timings per
 * kind and in total.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.ProjectModel.Tasks
{
  /// <summary>
  /// Running statistics for a group of tasks: how many ran, their summed time and the longest
  /// single time, all in milliseconds.
  /// </summary>
  public class SolutionLoadTaskKindTime
  {
    public int TaskCount;
    public long TotalMilliseconds;
    public long MaxMilliseconds;

    public SolutionLoadTaskKindTime()
    {
      TaskCount = 0;
      TotalMilliseconds = 0;
      MaxMilliseconds = 0;
    }
    public void AddTaskTime(long taskMilliseconds)
    {
      TaskCount++;
      TotalMilliseconds += taskMilliseconds;
      // For example, times of 30 and then 10 give a count of 2, a total of 40 and a maximum of 30.
      MaxMilliseconds = Math.Max(MaxMilliseconds, taskMilliseconds);
    }
  }

  /// <summary>
  /// A handle used to signal to the scheduler that the current job processing should be paused while some other
  /// job is executed (typically because it requires UI synchronization)
  /// </summary>
  public class SolutionLoadWaitHandle
  {
    public SolutionLoadTaskKinds Kind { get; private set; }
    public string TaskName { get; private set; }

    public SolutionLoadWaitHandle(SolutionLoadTaskKinds kind, string taskName)
    {
      Kind = kind;
      TaskName = taskName;
    }
  }

  /// <summary>
  /// A unit of work with additional info used for reporting the solution load progress and profiling
  /// </summary>
  public class SolutionLoadTask
  {
    public string TaskName { get; private set; }
    public Action ActionToExecute { get; private set; }
    public SolutionLoadTaskKinds Kind { get; private set; }

    public SolutionLoadTask(string name, SolutionLoadTaskKinds kind, Action action)
    {
      TaskName = name;
      Kind = kind;
      ActionToExecute = action;
    }
  }

  /// <summary>
  /// Base class for synchronous (task execution is delegated to the below implementation) and asynchronous (parallel)
  /// task schedulers.
  /// </summary>
  public abstract class SolutionLoadTasksSchedulerBase : ISolutionLoadTasksScheduler
  {
    /// <summary>
    /// Indexed by the integer value of SolutionLoadTaskKinds, and queue 0 is fetched first.
    /// </summary>
    private Queue<SolutionLoadTask>[] myTasks;

    public abstract void DispatchTasks(bool background);
    public abstract void ResetTime();
    public abstract SolutionLoadTaskKindTime GetTotalTime();
    public abstract OrderedDictionary<SolutionLoadTaskKinds, SolutionLoadTaskKindTime> GetTimePerTaskKind();

    private List<SolutionLoadWaitHandle> myResumedHandles;
    private SolutionLoadWaitHandle myAwaitedHandle;
    protected SolutionLoadTasksSchedulerBase()
    {
      ClearTasks();
    }
    /// <summary>
    /// Replaces the queues and the wait state with fresh empty ones, which discards any pending
    /// tasks and any remembered early resumes.
    /// </summary>
    public void ClearTasks()
    {
      myResumedHandles = new List<SolutionLoadWaitHandle>();
      myAwaitedHandle = null;
      // There are 15 queues, so every kind cast to int must lie between 0 and 14, or EnqueueTask
      // throws IndexOutOfRangeException.
      myTasks = new Queue<SolutionLoadTask>[15];
      for (int i = 0; i < myTasks.Length; i++)
        myTasks[i] = new Queue<SolutionLoadTask>();
    }
    public void EnqueueTask(SolutionLoadTask task)
    {
      lock (this)
      {
        // Tasks of the same kind keep the order in which they were enqueued.
        myTasks[(int) task.Kind].Enqueue(task);
      }
    }

    /// <summary>
    /// The wait becomes an ordinary task of the handle's kind, so it takes effect only when the
    /// scheduler reaches it in priority order.
    /// </summary>
    public virtual void EnqueueWaitTask(SolutionLoadWaitHandle waitHandle)
    {
      var task = new SolutionLoadTask(waitHandle.TaskName, waitHandle.Kind, () =>
        {
          lock (this)
          {
            // Either this is a deadlock or someone called ResumeWaitTask to asynchronously resume processing
            // while this task was still enqueued, and its UI processing was handled separately outside our scheduler
            if (myResumedHandles.Contains(waitHandle))
            {
              myResumedHandles.Remove(waitHandle);
              return;
            }
            // Otherwise the handle becomes the awaited one and the scheduler pauses; a later
            // ResumeWaitTask with this same handle restarts dispatch.
            myAwaitedHandle = waitHandle;
            Pause();
          }
        });
      EnqueueTask(task);
    }
    /// <summary>
    /// If the handle is the awaited one, dispatch restarts. Otherwise the handle is stored, so that
    /// when its wait task later runs it finds the handle, removes it and returns without pausing.
    /// </summary>
    public void ResumeWaitTask(SolutionLoadWaitHandle waitHandle, bool background)
    {
      if (myAwaitedHandle == waitHandle)
        DispatchTasks(background);
      else
        myResumedHandles.Add(waitHandle);
    }

    /// <summary>
    /// Total number of pending tasks across all kinds.
    /// </summary>
    protected int Count
    {
      get
      {
        return myTasks.Sum(x => x.Count);
      }
    }

    /// <summary>
    /// Returns the head of the first non-empty queue in index order, or null when every queue is
    /// empty.
    /// </summary>
    protected SolutionLoadTask FetchTaskFromQueue()
    {
      lock (this)
      {
        for (int i = 0; i < myTasks.Length; i++) // the other way round produces an enormous number of trash Queue<X>.Enumerator objects!
        {
          Queue<SolutionLoadTask> queue = myTasks[i];
          if (queue.Count != 0)
          {
            return queue.Dequeue();
          }
        }
        return null;
      }
    }

    protected abstract void Pause();
  }

  [ShellComponent]
  public class SolutionLoadTasksSchedulerSync : SolutionLoadTasksSchedulerBase
  {
    protected readonly IShellLocks myLocks;
    private readonly OrderedDictionary<SolutionLoadTaskKinds, SolutionLoadTaskKindTime> myTaskMilliseconds = new OrderedDictionary<SolutionLoadTaskKinds, SolutionLoadTaskKindTime>();
    private SolutionLoadTaskKindTime myTotalTime = new SolutionLoadTaskKindTime();

    public SolutionLoadTasksSchedulerSync(IShellLocks locks)
    {
      myLocks = locks;
    }
    public override void DispatchTasks(bool background)
    {
      SolutionLoadTask task;
      // The loop ends only when every queue is empty, and tasks enqueued by a running task are
      // picked up in the same loop.
      while ((task = FetchTaskFromQueue()) != null)
        try
        {
          ExecuteOneTask(task);
        }
        catch (Exception e)
        {
          // A failing task is logged and the loop moves on to the next one, so one failure doesn't
          // stop the rest of the load.
          Logger.LogException(e);
        }
    }

    public override void ResetTime()
    {
      myTotalTime = new SolutionLoadTaskKindTime();
      myTaskMilliseconds.Clear();
    }

    public override SolutionLoadTaskKindTime GetTotalTime()
    {
      return myTotalTime;
    }

    public override OrderedDictionary<SolutionLoadTaskKinds, SolutionLoadTaskKindTime> GetTimePerTaskKind()
    {
      return myTaskMilliseconds;
    }

    /// <summary>
    /// Because this does nothing, a wait task never stops the synchronous loop, and dispatch simply
    /// continues with the next task.
    /// </summary>
    protected override void Pause()
    {

    }

    protected void ExecuteOneTask(SolutionLoadTask task)
    {
      // Environment.TickCount is in milliseconds, and the unchecked int subtraction still gives
      // the right elapsed time when the counter wraps around.
      int startTicks = Environment.TickCount;

      task.ActionToExecute();

      int taskTime = Environment.TickCount - startTicks;
      SolutionLoadTaskKindTime taskKindTime;
      // A kind gets its statistics entry the first time one of its tasks finishes, so kinds that
      // never ran don't appear, and a task that throws records no time at all.
      if (!myTaskMilliseconds.TryGetValue(task.Kind, out taskKindTime))
      {
        taskKindTime = new SolutionLoadTaskKindTime();
        myTaskMilliseconds.Add(task.Kind, taskKindTime);
      }
      taskKindTime.AddTaskTime(taskTime);
      myTotalTime.AddTaskTime(taskTime);
    }
  }
}
