/*
 * Runs named actions after a time interval, once or repeatedly, on the reentrancy guard's
 * dispatcher thread, using a single WinForms timer. A queued TimedAction joins myTimedActions only
 * after it is marshalled to that thread; additions, removals, action deadline changes and activity
 * changes all fire NearestDeadlineGottenDirty. That signal recomputes NearestDeadline as the
 * earliest eligible deadline, and a change to NearestDeadline re-arms or stops the timer. On each
 * tick, due actions are handed to ReentrancyGuard.Queue; recurring ones reschedule after running
 * and one-time ones dispose themselves. Each TimedAction steps through New, Marshalling,
 * WaitingTimer, WaitingReentrancy, Executing and Dead under its own lock.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Threading
{
  public class ReentrancyAlarm : IDisposable
  {
    [NotNull]
    private readonly Disposables Disposables = new Disposables("ReentrancyAlarm");

    /// <summary>
    /// Bumped by the falling-front handler on IsApplicationActive; compared with each action's
    /// LastExecutedGeneration to limit runs while the application is inactive.
    /// </summary>
    private uint myGeneration;
    [NotNull]
    private readonly ReentrancyGuard myReentrancyGuard;

    [NotNull]
    private readonly CollectionEvents<TimedAction> myTimedActions =
      new CollectionEvents<TimedAction>("ReentrancyAlarm.TimedActions")
        {
          SuppressItemErrors = true
        };

    [NotNull]
    private readonly Timer myTimer = new Timer();
    [NotNull]
    private readonly Property<DateTime> NearestDeadline =
      new Property<DateTime>("ReentrancyAlarm.NearestDeadline").EnsureThisThread();

    [NotNull]
    private readonly SimpleSignal NearestDeadlineGottenDirty =
      new SimpleSignal("ReentrancyAlarm.NearestDeadlineGottenDirty").EnsureThisThread();

    [NotNull]
    public readonly IProperty<bool> IsApplicationActive = new Property<bool>("ReentrancyAlarm.IsApplicationActive", true);

    /// <summary>
    /// Must be constructed on the dispatcher thread. The registrations are disposed in reverse
    /// order, so the action list is cleared first and the timer is stopped and disposed last.
    /// </summary>
    public ReentrancyAlarm()
    {
      myReentrancyGuard = ReentrancyGuard.Current;
      myReentrancyGuard.Dispatcher.AssertAccess();

      Disposables.Add(myTimer);
      Disposables.Add(IsApplicationActive);
      Disposables.Add(NearestDeadlineGottenDirty);
      Disposables.Add(NearestDeadline);
      Disposables.AddAction(myTimedActions.Clear);

      InitDataFlow();

      if (ReentrancyGuard.OptionTrace)
      {
        NearestDeadlineGottenDirty.LogFirings(this);
        NearestDeadline.LogChanges(this);
      }
    }

    [NotNull]
    public ReentrancyGuard ReentrancyGuard {get {return myReentrancyGuard;}}

    public IDisposable QueueAt([NotNull] string name, [NotNull] Action action, TimeSpan interval)
    {
      return QueueTimed(name, action, interval, Recurrence.OneTime);
    }

    public IDisposable QueueRecurring([NotNull] string name, [NotNull] Action action, TimeSpan interval)
    {
      return QueueTimed(name, action, interval, Recurrence.Recurring);
    }

    /// <summary>
    /// The TimedAction constructor leaves the action in Marshalling, which MarshallingComplete
    /// requires. Recurring actions come back wrapped in a finalizable Disposables named after the
    /// action, and one-time actions come back as the action itself; disposing either kills the
    /// action and removes it from the queue.
    /// </summary>
    protected IDisposable QueueTimed([NotNull] string name, [NotNull] Action action, TimeSpan interval, Recurrence recurrence)
    {
      var ta = new TimedAction(name, action, interval, recurrence, myReentrancyGuard);

      if (myReentrancyGuard.Dispatcher.CheckAccess())
        ta.MarshallingComplete(myTimedActions);
      else
        myReentrancyGuard.Dispatcher.BeginInvoke(
          "TimedAction.MarshallingComplete", () => ta.MarshallingComplete(myTimedActions));

      return recurrence == Recurrence.Recurring
               ? (IDisposable)new Disposables("ReentrancyAlarm." + name, true, new[] {ta})
               : ta;
    }

    [NotNull]
    private IEnumerable<TimedAction> EligibleTimedActions
    {
      get
      {
        // An action is eligible if it has a deadline and either the application is active or it
        // has not run in the current generation. While the application is inactive at generation
        // 3, an action that ran at generation 3 is skipped until the application becomes active
        // again.
        return myTimedActions.Where(ta => ta.Deadline != null && (IsApplicationActive.Value || ta.LastExecutedGeneration < myGeneration));
      }
    }

    private void InitDataFlow()
    {
      IsApplicationActive.Change.Advise_FallingFront(() => ++myGeneration);

      IsApplicationActive.Change.FlowDeferredInto(NearestDeadlineGottenDirty);
      // Min over the non-null deadlines yields null when none remain; default(DateTime) then
      // stands for "no deadline" and stops the timer below.
      NearestDeadlineGottenDirty.Advise(
        () => NearestDeadline.Value = EligibleTimedActions.SelectNotNull(ta => ta.Deadline).Min() ?? new DateTime());

      NearestDeadline.Change.Advise_HasNew(
        args =>
          {
            if (args.New == default(DateTime))
            {
              myTimer.Stop();
              return;
            }

            // The timer waits half of the remaining time, but at least 50 ms, and repeated ticks
            // home in on the deadline. With 200 ms left it waits 100 ms, then 50 ms, then the 50
            // ms floor; an already-passed deadline gives a negative half, which is raised to 50
            // ms.
            var dueTime = (args.New - DateTime.UtcNow).Div(2).Max(TimeSpan.FromMilliseconds(50));
            myTimer.Interval = dueTime.TotalMilliseconds < Interop.WinApi.WinDef.USER_TIMER_MAXIMUM
                                 ? (int)dueTime.TotalMilliseconds
                                 : Interop.WinApi.WinDef.USER_TIMER_MAXIMUM;
            myTimer.Start();
          });
      myTimer.Tick += (_, __) => OnTimerTick();

      myTimedActions.AddRemove.FlowDeferredInto(NearestDeadlineGottenDirty);
      // Reschedulle fires an action's GottenDirty, so a changed deadline also triggers a
      // recompute.
      myTimedActions.PushForEachItem(ta => ta.GottenDirty.FlowInto(NearestDeadlineGottenDirty));
    }

    private void OnTimerTick()
    {
      try
      {
        var now = DateTime.UtcNow;
        // Deadline.Value is safe here because eligible actions have a deadline. The list is copied
        // because BeginExecute changes the deadlines the filter reads.
        var toExec = EligibleTimedActions.Where(ta => ta.Deadline.Value <= now).ToList();
        foreach (var ta in toExec)
          ta.BeginExecute(myGeneration);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }

      // Sits outside the try so the timer is re-armed even if BeginExecute throws; executed
      // actions now have no deadline, so they drop out of the minimum.
      NearestDeadlineGottenDirty.Fire();
    }

    public void Dispose()
    {
      Disposables.Dispose();
    }

    /// <summary>
    /// CompareTo sorts actions without a deadline before all others and orders the rest by
    /// deadline.
    /// </summary>
    public class TimedAction : IComparable<TimedAction>, IDisposable
    {
      [NotNull]
      private readonly Action myAction;

      private readonly SpinWaitLockRef myLock = new SpinWaitLockRef();

      /// <summary>
      /// Returned by queue.Push; disposing it removes this action from the alarm's collection.
      /// </summary>
      [NotNull]
      private IDisposable myQueueMembershipToken = DisposablesHelper.EmptyDisposable;

      private DateTime? myDeadline;
      private readonly TimeSpan myInterval;
      private uint myLastExecutedGeneration;
      private readonly string myName;
      private readonly Recurrence myRecurrence;
      private readonly ReentrancyGuard myReentrancyGuard;

      private readonly Property<States> State = new Property<States>("TimedAction.State", States.New);

      [NotNull]
      public readonly SimpleSignal GottenDirty = new SimpleSignal("TimedAction.GottenDirty");

      /// <summary>
      /// The interval must be positive. Reschedulle sets the first deadline to now plus the
      /// interval before the state moves to Marshalling.
      /// </summary>
      public TimedAction([NotNull] string name, [NotNull] Action action, TimeSpan interval, Recurrence recurrence, [NotNull] ReentrancyGuard reega)
      {
        if (string.IsNullOrEmpty(name))
          throw new ArgumentNullException("name");

        if (action == null)
          throw new ArgumentNullException("action");

        if (reega == null)
          throw new ArgumentNullException("reega");

        if (interval <= TimeSpan.Zero)
          throw new ArgumentOutOfRangeException("interval", interval, "The time interval must refer to a moment in the future.");

        myName = name;
        myAction = action;
        myInterval = interval;
        myRecurrence = recurrence;
        myReentrancyGuard = reega;

        if (ReentrancyGuard.OptionTrace)
          State.LogChanges("ReentrancyAlarm.TimedAction." + name);

        Reschedulle();

        State.Value = States.Marshalling;
      }

      public DateTime? Deadline
      {
        get {return myDeadline;}
      }

      public uint LastExecutedGeneration
      {
        get {return myLastExecutedGeneration;}
      }

      public string Name
      {
        get {return myName;}
      }

      /// <summary>
      /// Only an action in WaitingTimer may start; a Dead one is ignored. Clearing the deadline and
      /// recording the generation take it out of the eligible set until it reschedules.
      /// </summary>
      public void BeginExecute(uint generation)
      {
        myReentrancyGuard.Dispatcher.AssertAccess();

        using (myLock.Push())
        {
          if (State.Value == States.Dead)
            return;

          if (State.Value != States.WaitingTimer)
            throw new InvalidOperationException(
              string.Format("Unexpected execution state {0}, should have been {1}.", State.Value, States.WaitingTimer));

          State.Value = States.WaitingReentrancy;
        }

        myDeadline = null;
        myLastExecutedGeneration = generation;

        myReentrancyGuard.Queue(Name, Execute);
      }

      /// <summary>
      /// Runs on the dispatcher thread and joins the queue only from Marshalling; an action
      /// disposed before marshalling finishes stays out of it.
      /// </summary>
      public void MarshallingComplete([NotNull] ICollectionEvents<TimedAction> queue)
      {
        if (queue == null)
          throw new ArgumentNullException("queue");

        myReentrancyGuard.Dispatcher.AssertAccess();

        using (myLock.Push())
        {
          if (State.Value == States.Dead)
            return;

          if (State.Value == States.Marshalling)
          {
            myQueueMembershipToken = queue.Push(this);
            State.Value = States.WaitingTimer;
          }
          else
            throw new InvalidOperationException("Must be in Marshalling or Dead state.");
        }
      }

      /// <summary>
      /// A Dead action was cancelled while it waited in the reentrancy queue and is skipped.
      /// Exceptions from the action are logged and do not escape.
      /// </summary>
      private void Execute()
      {
        myReentrancyGuard.Dispatcher.AssertAccess();

        using (myLock.Push())
        {
          if (State.Value == States.Dead)
          {
            if (ReentrancyGuard.OptionTrace)
              Logger.LogMessage(StringUtil.FormatQuoted("[ReentrancyAlarm] The action {0} was cancelled while waiting on the execution queue.", myName));

            return;
          }
          if (State.Value != States.WaitingReentrancy)
            throw new InvalidOperationException(
              string.Format("Unexpected execution state {0}, should have been {1}.", State.Value, States.WaitingReentrancy));

          State.Value = States.Executing;
        }

        try
        {
          if (ReentrancyGuard.OptionTrace)
            Logger.LogMessage(StringUtil.FormatQuoted("[ReentrancyAlarm] Executing the action {0}.", myName));

          myAction();
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }

        using (myLock.Push())
        {
          // Disposal during the run leaves the action Dead and unscheduled.
          if (State.Value == States.Dead)
            return;

          if (myRecurrence == Recurrence.Recurring)
            State.Value = States.WaitingTimer;
          else
            Dispose();
        }

        Reschedulle();
      }

      private void Reschedulle()
      {
        // Precondition: BeginExecute has cleared the deadline, and a fresh action has none yet.
        if (myDeadline != null)
          throw new InvalidOperationException("Cannot reschedule when the deadline is non-Null.");

        myDeadline = DateTime.UtcNow + myInterval;

        // GottenDirty is fired only on the dispatcher thread.
        if (myReentrancyGuard.Dispatcher.CheckAccess())
          GottenDirty.Fire();
      }

      public override string ToString()
      {
        return string.Format("TimedAction {0} {1} interval {2}, {3}waiting {4}",
          StringUtil.QuoteIfNeeded(myName), myRecurrence, myInterval, myDeadline != null ? "" : "not ",
          myDeadline != null ? ((DateTime)myDeadline).ToString("s") : "");
      }

      public int CompareTo(TimedAction other)
      {
        if (other == null)
          return 1;

        if (myDeadline == null && other.myDeadline == null)
          return 0;

        if (myDeadline == null)
          return -1;

        if (other.myDeadline == null)
          return 1;

        return myDeadline.Value.CompareTo(other.myDeadline.Value);
      }

      /// <summary>
      /// Repeated calls do nothing once the state is Dead. Queue removal is sent to the dispatcher
      /// through BeginOrInvoke, so Dispose can be called from any thread.
      /// </summary>
      public void Dispose()
      {
        States oldState;

        using (myLock.Push())
        {
          if (State.Value == States.Dead)
            return;

          oldState = State.Value;

          State.Value = States.Dead;

          if (oldState == States.New)
            throw new InvalidOperationException("Cannot cancel when in the New state.");

          myReentrancyGuard.Dispatcher.BeginOrInvoke("TimedAction.Cancel", myQueueMembershipToken.Dispose);
        }
      }

      private enum States
      {
        New,
        Marshalling,
        WaitingTimer,
        WaitingReentrancy,
        Executing,
        Dead
      }
    }

    public enum Recurrence
    {
      OneTime,
      Recurring
    }
  }
}
