/*
 * Extension methods on IThreading that hand work to its reentrancy guard, grouping events, timed
 * actions and dispatcher. Every method first rejects a null instance, and most scheduling ones
 * also reject a null or terminated lifetime. Delayed actions are split by interval: intervals
 * below GroupingEvent.MaxInterval go to a grouping event, and longer ones go to the timed-actions
 * host as one-time actions. Both paths are keyed by Rgc.Guarded or Rgc.Invariant. Recurring work
 * uses a ReentrancyGuardTimer whose activity follows IsRecurringActivityAllowed.
 * ExecuteOrQueueWhenNotGuarded retries about every 50 ms until the guard is idle.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.Application.Threading;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Threading
{
  public static class IThreadingEx
  {
    /// <summary>
    /// Dispatcher access is asserted outside the try, so a call from the wrong thread still throws;
    /// only a failing guard assertion is caught and logged, and the caller then continues.
    /// </summary>
    [Guard(Rgc.Guarded)]
    public static void LogAssertGuarded([NotNull] this IThreading thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      thіs.Dispatcher.AssertAccess();
      try
      {
        thіs.ReentrancyGuard.AssertGuarded();
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Returns whatever the reentrancy guard reports for this name and action; this method, the Ex
    /// variant and the lifetime and Queue overloads below only forward to ReentrancyGuard, so their
    /// behaviour lives there.
    /// </summary>
    public static bool ExecuteOrQueue([NotNull] this IThreading thіs, [Localizable(false), NotNull] string name, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      return thіs.ReentrancyGuard.ExecuteOrQueue(name, action);
    }

    public static bool ExecuteOrQueueEx([NotNull] this IThreading thіs, [Localizable(false), NotNull] string name, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      return thіs.ReentrancyGuard.ExecuteOrQueueEx(name, action);
    }

    public static void ExecuteOrQueue([NotNull] this IThreading thіs, [NotNull] Lifetime lifetime, [Localizable(false), NotNull] string name, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      thіs.ReentrancyGuard.ExecuteOrQueue(lifetime, name, action);
    }

    public static void ExecuteOrQueueEx([NotNull] this IThreading thіs, [NotNull] Lifetime lifetime, [Localizable(false), NotNull] string name, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      thіs.ReentrancyGuard.ExecuteOrQueueEx(lifetime, name, action);
    }
    public static void Queue([NotNull] this IThreading thіs, Lifetime lifetime, [Localizable(false), NotNull] string name, [NotNull] Action F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      thіs.ReentrancyGuard.Queue(lifetime, name, F);
    }
    public static void Queue([NotNull] this IThreading thіs, [Localizable(false), NotNull] string name, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      thіs.ReentrancyGuard.Queue(name, action);
    }

    [NotNull, Obsolete("Use an overload with lifetime.")]
    public static IDisposable QueueAt([NotNull] this IThreading thіs, [Localizable(false), NotNull] string name, TimeSpan interval, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // With no lifetime from the caller, a fresh definition nested in the eternal lifetime scopes
      // the action; returning it lets the caller end that lifetime by disposing it.
      var lifetimeDefinition = Lifetimes.Define(EternalLifetime.Instance);

      // Example: an interval below GroupingEvent.MaxInterval takes the short grouping-event path;
      // one at or above it goes to the timed-actions host and runs once.
      if (interval < GroupingEvent.MaxInterval)
      {
        thіs.GroupingEvents[Rgc.Guarded].QueueAtShort(lifetimeDefinition.Lifetime, name, interval, action);
      }
      else
      {
        thіs.TimedActions.Queue(lifetimeDefinition.Lifetime, name, action, interval, TimedActionsHost.Recurrence.OneTime, Rgc.Guarded);
      }
      return lifetimeDefinition;
    }

    /// <summary>
    /// Schedules execution of <paramref name="action"/> at <paramref name="lifetime"/> with the specified <paramref name="interval"/>.
    /// </summary>
    /// <param name="thіs">Instance.</param>
    /// <param name="lifetime">Only an alive actions will execute. </param>
    /// <exception cref="ArgumentNullException"><paramref name="thіs"/> or <paramref name="lifetime"/> is <see langword="null"/>.</exception>
    public static void QueueAt([NotNull] this IThreading thіs, [NotNull] Lifetime lifetime, [Localizable(false), NotNull] string name, TimeSpan interval, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      lifetime.AssertIsAlive();

      // Same interval split as the obsolete overload, but the caller's lifetime scopes the action
      // and nothing is returned.
      if (interval < GroupingEvent.MaxInterval)
      {
        thіs.GroupingEvents[Rgc.Guarded].QueueAtShort(lifetime, name, interval, action);
      }
      else
      {
        thіs.TimedActions.Queue(lifetime, name, action, interval, TimedActionsHost.Recurrence.OneTime, Rgc.Guarded);
      }
    }

    public static void QueueAt_NoReentrancyGuarding([NotNull] this IThreading thіs, [NotNull] Lifetime lifetime, [Localizable(false), NotNull] string name, TimeSpan interval, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      lifetime.AssertIsAlive();

      // Differs from QueueAt only in passing Rgc.Invariant instead of Rgc.Guarded on both paths.
      if (interval < GroupingEvent.MaxInterval)
      {
        thіs.GroupingEvents[Rgc.Invariant].QueueAtShort(lifetime, name, interval, action);
      }
      else
      {
        thіs.TimedActions.Queue(lifetime, name, action, interval, TimedActionsHost.Recurrence.OneTime, Rgc.Invariant);
      }
    }

    [NotNull]
    public static GroupingEvent CreateGroupingEvent([NotNull] this IThreading thіs, [NotNull] Lifetime lifetime, [Localizable(false), NotNull] string name, TimeSpan interval, [CanBeNull] Action action = null)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      lifetime.AssertIsAlive();

      // The event is created under Rgc.Guarded; action may be null, and it is passed through
      // unchanged.
      return thіs.GroupingEvents.CreateEvent(lifetime, name, interval, Rgc.Guarded, action);
    }

    [Obsolete("Use overload with lifetime.")]
    public static IDisposable QueueRecurring([NotNull] this IThreading thіs, [Localizable(false), NotNull] string name, TimeSpan interval, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      // After this assertion, JetDispatcher.CurrentDispatcher below is the dispatcher of the
      // thread that just passed the check.
      thіs.Dispatcher.AssertAccess();
      var timer = new ReentrancyGuardTimer(name)
        {
          Interval = {Value = interval},
          IsEnabled = {Value = true}
        };
      timer.Tick.Advise(action);

      // The allowed flag is copied, deferred through the dispatcher, into
      // timer.IsApplicationActive; the flow is tied to the timer's own disposables because no
      // lifetime exists here.
      thіs.IsRecurringActivityAllowed.FlowDeferredInto(timer.Disposables, JetDispatcher.CurrentDispatcher, timer.IsApplicationActive);

      return timer;
    }

    /// <summary>
    /// Recurring <param name="action"/> with the <param name="interval"/> as long as <param name="lifetime"/> is alive.
    /// Application must be active, otherwise, timer will be temporary disabled.
    /// </summary>
    public static void QueueRecurring([NotNull] this IThreading thіs, [NotNull] Lifetime lifetime, [Localizable(false), NotNull] string name, TimeSpan interval, [NotNull] Action action)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      lifetime.AssertIsAlive();

      thіs.Dispatcher.AssertAccess();
      var timer = new ReentrancyGuardTimer(name)
      {
        Interval = { Value = interval },
        IsEnabled = { Value = true }
      };
      // The timer, its Tick subscription and the activity flow all use the same lifetime, so
      // ending it disposes the timer and detaches both.
      lifetime.Add(timer);
      timer.Tick.Advise(lifetime, action);

      thіs.IsRecurringActivityAllowed.FlowDeferredInto(lifetime, JetDispatcher.CurrentDispatcher, timer.IsApplicationActive);
    }

    public static void ExecuteOrQueueWhenNotGuarded([NotNull] this IThreading thіs, [NotNull] Lifetime lifetime, [NotNull] string name, [NotNull] Action F)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (name == null) throw new ArgumentNullException("name");
      if (F == null) throw new ArgumentNullException("F");
      lifetime.AssertIsAlive();
      // Fast path: on the guard's dispatcher thread with no guarded action executing, F runs at
      // once, and Logger.Catch absorbs its exceptions.
      if (thіs.ReentrancyGuard.Dispatcher.CheckAccess() && !thіs.ReentrancyGuard.IsExecuting)
      {
        Logger.Catch(F);
      }
      else
      {
        // Set when the nested lifetime ends, so a retry still queued afterwards returns without
        // posting anything.
        var isCanceled = false;

        // Declared as null first so the lambdas can refer to each other; it is assigned only after
        // the first attempt has been posted.
        Action FDelayOnTimer = null;
        // A nested lifetime scopes all attempts: it also ends when the outer lifetime ends, and
        // the dispatcher posts and retry timers below are bound to it.
        Lifetimes.Define(lifetime, null, (definitionLifetimeExec, lifetimeExec) =>
        {
          Action FTryExecuteDelayed = () =>
          {
            if (isCanceled)
              return;

            thіs.ReentrancyGuard.Dispatcher.BeginInvoke(lifetimeExec, name, () =>
            {
              // If a guarded action is still executing when the posted callback runs, the attempt
              // is rescheduled instead of running F inside it.
              if (thіs.ReentrancyGuard.IsExecuting)
                FDelayOnTimer();
              else
              {
                // Terminating before F runs sets isCanceled and ends lifetimeExec, so no later
                // queued attempt can run F a second time.
                definitionLifetimeExec.Terminate();

                Logger.Catch(F);
              }
            });
          };

          FTryExecuteDelayed();

          // Example: if the guard stays busy for 120 ms, attempts repeat at roughly 50 ms steps
          // until one finds it idle.
          FDelayOnTimer = () => thіs.GroupingEvents[Rgc.Invariant].QueueAtShort(lifetimeExec, name, TimeSpan.FromMilliseconds(50), FTryExecuteDelayed);

          lifetimeExec.AddAction(() => isCanceled = true);
        });
      }
    }
  }
}
