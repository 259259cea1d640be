/*
 * Defines ways to run an event handler with its event id and argument: inline on the caller's
 * thread, as a task handed to the thread manager, throttled per event id, or queued onto one
 * dedicated thread. Grouping wraps another mode and forwards a call only if enough time has passed
 * since the last forwarded call for the same id. The single-thread mode hands work to a ThreadUtil
 * whose thread lives as long as the given lifetime.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Util.EventBus.Execution
{
  public abstract class ExecutionMode
  {
    public static ExecutionMode Simple = new SimpleExecutionMode();
    public static ExecutionMode ThreadPool = new FreeThreadedExecutionMode();

    public abstract void Execute<T>(Action<EventId, T> action, EventId eventId, T argument);

    public ExecutionMode Grouping(TimeSpan minimumTimespan)
    {
      return new GroupingExecutionMode(this, minimumTimespan, false);
    }

    public ExecutionMode Grouping(TimeSpan minimumTimespan, bool skipFirst)
    {
      return new GroupingExecutionMode(this, minimumTimespan, skipFirst);
    }
  }

  public class FreeThreadedExecutionMode : ExecutionMode
  {
    public override void Execute<T>(Action<EventId, T> action, EventId eventId, T argument)
    {
      // The handler runs wrapped in Logger.Catch inside the task, so the caller returns without
      // waiting for it.
      JetBrains.Threading.ThreadManager.Instance.ExecuteTask(() =>
      {
        Logger.Catch(() => action(eventId, argument));
      }, ApartmentState.Unknown);
    }
  }

  public class SimpleExecutionMode : ExecutionMode
  {
    public override void Execute<T>(Action<EventId, T> action, EventId eventId, T argument)
    {
      action(eventId, argument);
    }
  }

  public class GroupingExecutionMode : ExecutionMode
  {
    private readonly object myLock = new object();
    private readonly TimeSpan myMinimumInterval;
    private readonly Dictionary<EventId, DateTime> myLastExecuted = new Dictionary<EventId, DateTime>();
    private readonly DateTime myInitialDate;
    private readonly ExecutionMode myParentExecutionMode;

    public GroupingExecutionMode([NotNull] ExecutionMode parentExecutionMode,
      TimeSpan minimumInterval, bool skipFirst)
    {
      if (parentExecutionMode == null) throw new ArgumentNullException("parentExecutionMode");
      myParentExecutionMode = parentExecutionMode;
      myMinimumInterval = minimumInterval;
      // The start value decides the first call for each id. MinValue makes now minus it huge, so
      // the first call passes. MaxValue makes the difference negative, so the first call is
      // dropped and only records its time. For example, with a one-second interval and skipFirst,
      // calls at 0 s and 0.5 s are dropped and a call at 1.2 s is forwarded.
      myInitialDate = skipFirst ? DateTime.MaxValue : DateTime.MinValue;
    }

    public override void Execute<T>(Action<EventId, T> action, EventId eventId, T argument)
    {
      lock (myLock)
      {
        var last = myLastExecuted.ContainsKey(eventId) ? myLastExecuted[eventId] : myInitialDate;
        var now = DateTime.UtcNow;
        if (now - last < myMinimumInterval)
        {
          // Only the first call dropped under skipFirst records a time. Later dropped calls leave
          // the stored time alone, so the interval is measured from the last forwarded call and
          // not from the latest attempt.
          if (last == DateTime.MaxValue)
            myLastExecuted[eventId] = now;
          return;
        }
        myLastExecuted.Remove(eventId);
        myLastExecuted.Add(eventId, now);
      }
      // The wrapped mode is called outside the lock, so a slow or blocking handler does not hold
      // up throttling checks for other ids.
      myParentExecutionMode.Execute(action, eventId, argument);
    }
  }

  public class SingleFreeThreadExecutionMode : ExecutionMode
  {
    /// <summary>
    /// Adapts a plain action to IWork so EnsureThread can share the event queue.
    /// </summary>
    private class SimpleWork : IWork
    {
      private readonly Action myAction;

      public SimpleWork(Action action)
      {
        myAction = action;
      }

      public void Execute()
      {
        myAction();
      }
    }

    private class EventWork<T> : IWork
    {
      private readonly Action<EventId, T> myAction;
      private readonly EventId myEventId;
      private readonly T myArgument;

      public EventWork(Action<EventId, T> action, EventId eventId, T argument)
      {
        myAction = action;
        myEventId = eventId;
        myArgument = argument;
      }

      public void Execute()
      {
        myAction(myEventId, myArgument);
      }
    }

    private readonly ThreadUtil myThreadUtil;

    /// <summary>
    /// The worker thread is created when the lifetime's bracket opens. Work enqueued after the
    /// lifetime ends is discarded.
    /// </summary>
    public SingleFreeThreadExecutionMode(Lifetime lifetime, string threadName)
    {
      myThreadUtil = new ThreadUtil(lifetime, threadName);
    }

    /// <summary>
    /// Runs the action at once when already on the worker thread, otherwise queues it. On the
    /// worker thread it therefore runs synchronously, before anything still waiting in the queue.
    /// </summary>
    public void EnsureThread(Action action)
    {
      if (!CheckAccess())
        Enqueue(action);
      else
        action();
    }

    private void Enqueue(Action action)
    {
      myThreadUtil.Enqueue(new SimpleWork(action));
    }

    public override void Execute<T>(Action<EventId, T> action, EventId eventId, T argument)
    {
      // Always queues, even when called from the worker thread, so event handlers keep arrival
      // order.
      myThreadUtil.Enqueue(new EventWork<T>(action, eventId, argument));
    }

    public bool CheckAccess()
    {
      return myThreadUtil.CheckThread();
    }

    public void AssertAccess()
    {
      myThreadUtil.AssertAccess();
    }
  }
}
