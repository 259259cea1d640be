using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Threading
{
  public class RecurrentAlarm : IDisposable
  {
    // Execution precision is the maximum amount of miliseconds by which an action may run before it is started, i.e. when an
    // action is scheduled to run 13 miliseconds from now, and the precision is 10ms, the action may start running 3 miliseconds
    // before its scheduled time.
    private static readonly TimeSpan OptionExecutionPrecision = TimeSpan.FromMilliseconds(10);

    // Timer precision determines how large deviations from the deadline are allowed - for example, when a precision of 50 ms
    // is configured, setting a timer between 0 and 50 miliseconds in the future will be overriden, as if the timer
    // were set 50 ms in the future. Similarly, when the timer is set to 500ms in the future, the action may time out at 500-50 = 450.
    private static readonly TimeSpan OptionTimerPrecision = TimeSpan.FromMilliseconds(50);


    [NotNull]
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance, "RecurrentAlarm").EnsureEverTerminated_FreeThreaded("RecurrentAlarm");
    [NotNull]
    public readonly IProperty<bool> IsApplicationActive = new Property<bool>("RecurrentAlarm.IsApplicationActive", true);
    /// <summary>
    /// The generation changes when the application changes focus state.
    /// </summary>
    private uint myGeneration;

    private bool myIsDeferredSettingTimer;

    private DateTime myNearestDeadline;

    [NotNull]
    private readonly List<RecurrentAction> myQueue = new List<RecurrentAction>();
    [NotNull]
    private readonly ReentrancyGuard myReentrancyGuard;
    [NotNull]
    private readonly Timer myTimer;

    public RecurrentAlarm()
    {
      myReentrancyGuard = ReentrancyGuard.Current;

      myTimer = new Timer();

      Disposables.AddAction(() => myQueue.Clear());
      Disposables.Add(myTimer);
      Disposables.Add(IsApplicationActive);

      // The falling front of activity starts a new generation, which the inactive-mode limit in
      // EligibleTimedActions counts against.
      IsApplicationActive.Change.Advise_FallingFront(() => myGeneration++);
      // Activation can make actions eligible again, and deactivation can make them ineligible, so
      // the timer is recomputed on every change.
      IsApplicationActive.Change.Advise(UpdateNearestDeadline);
      myTimer.Tick += (sender, args) => ExecuteElapsedActions();
    }

    [NotNull]
    public IDisposable Create([NotNull] string name, TimeSpan interval, [NotNull] Action action)
    {
      if (name.IsEmpty()) throw new ArgumentNullException("name");
      if (action == null) throw new ArgumentNullException("action");
      // Queue and timer are only touched on the dispatcher thread of the guard captured in the
      // constructor.
      myReentrancyGuard.Dispatcher.AssertAccess();

      var ra = new RecurrentAction(name, interval, action);
      // The action joins the queue only through this bracket and leaves it when the bracket is
      // disposed or finalized; a finalizer posts the removal back to this dispatcher thread.
      return Disposable.CreateBracket_FinalizableSingleThreaded("RecurrentAlarm", () => InternalAddAction(ra), () => InternalRemoveAction(ra), null);
    }

    [NotNull]
    private IEnumerable<RecurrentAction> EligibleTimedActions
    {
      get
      {
        return myQueue.Where(ra =>
          ra.Deadline != default(DateTime) && // an action scheduled to run now must not be run again
          (IsApplicationActive.Value || ra.LastExecutedGeneration < myGeneration)); // an action scheduled to run when the application is in the past must not be run again when the application comes back
      }
    }

    private void ExecuteElapsedActions()
    {
      try
      {
        // Actions due within the next 10 ms are counted as elapsed, so they run now instead of
        // waiting for another tick.
        DateTime now = DateTime.Now + OptionExecutionPrecision;
        var eligible = EligibleTimedActions.Where(ta => ta.Deadline <= now).ToList();

        // Because we don't have a scheduler that could run each action on its own thread, we have to wait for the current thread to stop processing one
        // action before we can start another one. This could be a problem when we need two independent actions handled in a timely manner, but the
        // first action is really slow. However, we chose to pass the responsibility for scheduling in realtime on the callers (i.e. the respective
        // actions), because we consider it unfeasible on Windows.
        foreach (var ta in eligible)
          ta.BeginExecute(myReentrancyGuard, myGeneration, UpdateNearestDeadline, myQueue.Contains);
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }

      // Runs even after a failure so the timer keeps being set for the remaining actions.
      UpdateNearestDeadline();
    }

    private void InternalAddAction([NotNull] RecurrentAction ra)
    {
      if (ra == null) throw new ArgumentNullException("ra");
      if (ReentrancyGuard.OptionTrace)
        Logger.LogMessage("[RecurrentAlarm] Adding recurrent action {0}.", ra);

      myQueue.Add(ra);
      UpdateNearestDeadline();
    }

    private void InternalRemoveAction([NotNull] RecurrentAction ra)
    {
      if (ra == null) throw new ArgumentNullException("ra");
      if (ReentrancyGuard.OptionTrace)
        Logger.LogMessage("[RecurrentAlarm] Removing recurrent action {0}.", ra);

      myQueue.Remove(ra);
      UpdateNearestDeadline();
    }

    private void UpdateNearestDeadline()
    {
      // The minimum by CompareTo is the earliest deadline. With no eligible actions,
      // ZeroDeadlineAction yields default(DateTime), which means no timer is needed.
      var newNearestDeadline = (EligibleTimedActions.Min() ?? RecurrentAction.ZeroDeadlineAction).Deadline;
      // The timer must be touched whenever it switches between having a deadline and having none.
      var shouldSetTimer = (myNearestDeadline == default(DateTime)) != (newNearestDeadline == default(DateTime));
      if (!shouldSetTimer && newNearestDeadline < DateTime.Now + OptionExecutionPrecision)
        shouldSetTimer = true;
      if (!shouldSetTimer)
      {
        // Small shifts are ignored: moving the deadline from 500 ms to 530 ms ahead stays within
        // the 50 ms precision and leaves the timer as set.
        var timeoutChange = myNearestDeadline - newNearestDeadline;
        if (timeoutChange < TimeSpan.Zero)
          timeoutChange = timeoutChange.Negate();
        if (timeoutChange > OptionTimerPrecision)
          shouldSetTimer = true;
      }

      if (ReentrancyGuard.OptionTrace)
        Logger.LogMessage("[RecurrentAlarm] Changing deadline from {0} to {1}, timer is {2}.", myNearestDeadline, newNearestDeadline,
          shouldSetTimer ? "adjusted" : "not adjusted");

      if (shouldSetTimer)
        UpdateNearestDeadline_SetTimer(newNearestDeadline);
    }

    private void UpdateNearestDeadline_SetTimer(DateTime deadline)
    {
      myNearestDeadline = deadline;
      // Only one deferred timer update is pending at a time; later calls just overwrite
      // myNearestDeadline, which the pending callback reads when it runs.
      if (myIsDeferredSettingTimer)
        return;

      myIsDeferredSettingTimer = true;
      // Setting the timer is deferred to the dispatcher, so a burst of add, remove and reschedule
      // calls ends in a single timer change.
      myReentrancyGuard.Dispatcher.BeginInvoke("RecurrentAlarm.SetTimer", () =>
      {
        myIsDeferredSettingTimer = false;
        myTimer.Stop();
        if (myNearestDeadline != default(DateTime))
        {
          // A deadline that is already due, or due within 10 ms, runs at once instead of setting a
          // zero or negative interval.
          if (myNearestDeadline < DateTime.Now + OptionExecutionPrecision)
            ExecuteElapsedActions();
          else
          {
            // The interval is at least 10 ms here, because the check above already handled
            // anything nearer.
            myTimer.Interval = (int)(myNearestDeadline - DateTime.Now).TotalMilliseconds;
            myTimer.Start();
          }
        }
      });
    }

    #region RecurrentAction

    private class RecurrentAction : IComparable<RecurrentAction>
    {
      [NotNull]
      public static readonly RecurrentAction ZeroDeadlineAction;

      [NotNull]
      private readonly Action myAction;
      private DateTime myDeadline;
      private readonly TimeSpan myInterval;
      private uint myLastExecutedGeneration;
      [NotNull]
      private readonly string myName;

      public RecurrentAction([NotNull] string name, TimeSpan interval, [NotNull] Action action)
      {
        if (name.IsEmpty()) throw new ArgumentNullException("name");
        if (action == null) throw new ArgumentNullException("action");

        // Intervals below 50 ms are rejected; anything shorter would fall within the 50 ms timer
        // precision.
        if (interval < TimeSpan.FromMilliseconds(50))
          throw new ArgumentOutOfRangeException("interval", interval, "The interval must not be below 50 milliceconds.");

        myName = name;
        myInterval = interval;
        myAction = action;

        Reschedulle();
      }

      public DateTime Deadline
      {
        get { return myDeadline; }
      }

      public uint LastExecutedGeneration
      {
        get { return myLastExecutedGeneration; }
      }

      static RecurrentAction()
      {
        // Its deadline is cleared after construction; this sentinel only supplies an empty
        // deadline and is never queued.
        ZeroDeadlineAction = new RecurrentAction("<ZeroDeadline>", TimeSpan.FromDays(1), EmptyAction.Instance) {myDeadline = default(DateTime)};
      }

      public void BeginExecute([NotNull] ReentrancyGuard reega, uint generation, [NotNull] Action funcDeadlineChanged,
        [NotNull] Func<RecurrentAction, bool> funcAmIAlive)
      {
        if (reega == null) throw new ArgumentNullException("reega");
        if (funcDeadlineChanged == null) throw new ArgumentNullException("funcDeadlineChanged");
        if (funcAmIAlive == null) throw new ArgumentNullException("funcAmIAlive");

        // Clearing the deadline first takes the action out of EligibleTimedActions, so later ticks
        // neither queue it twice nor count it toward the nearest deadline while it waits in the
        // reentrancy queue or runs. Reschedulle depends on this: it throws unless the deadline is
        // empty.
        myDeadline = default(DateTime); // prevent the action from running again until this is done
        myLastExecutedGeneration = generation;

        reega.Queue("RecurrentAlarm.Execute({0})".FormatEx(myName), () =>
        {
          // Disposing the handle returned by Create removes the action from the queue while this
          // callback may still be pending; myQueue.Contains then reports it gone and the action is
          // skipped without rescheduling.
          if (!funcAmIAlive(this))
          {
            if (ReentrancyGuard.OptionTrace)
              Logger.LogMessage("[RecurrentAlarm] The action “{0}” was cancelled while waiting on the execution queue.", myName);
            return;
          }
          try
          {
            if (ReentrancyGuard.OptionTrace)
              Logger.LogMessage("[RecurrentAlarm] Executing the action “{0}”.", myName);
            myAction();
          }
          catch (Exception ex)
          {
            Logger.LogException(ex);
          }
          // Rescheduling happens even after a failed action, so one exception does not stop the
          // recurrence. The next deadline counts from the end of this run, not from the previous
          // deadline.
          Reschedulle();
          // Lets the alarm recompute its timer, because this action's new deadline may now be the
          // nearest one.
          funcDeadlineChanged();
        });
      }

      private void Reschedulle()
      {
        // Rescheduling is allowed only while the deadline is empty, which BeginExecute and a fresh
        // instance guarantee.
        if (myDeadline != default(DateTime))
          throw new InvalidOperationException("Cannot reschedule when the deadline is non-empty.".FormatEx());
        myDeadline = DateTime.Now + myInterval;
      }

      public override string ToString()
      {
        return "RecurrentAction {0} interval {1}, {2}waiting {3}".FormatEx(
          myName.QuoteIfNeeded(), myInterval,
          myDeadline != default(DateTime) ? "" : "not ",
          myDeadline != default(DateTime) ? myDeadline.ToString("s") : "");
      }

      public int CompareTo(RecurrentAction other)
      {
        if (other == null) return 1;
        return myDeadline.CompareTo(other.myDeadline);
      }
    }

    #endregion

    public void Dispose()
    {
      Disposables.Terminate();
    }
  }
}
