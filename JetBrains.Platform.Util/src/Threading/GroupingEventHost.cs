/*
 * Runs the GroupingEvent objects registered with it: a 10 ms clock timer on the creating
 * dispatcher looks for events whose deadline has passed and executes them, either queued through a
 * ReentrancyGuard or under a local guard against reentrance. A watchdog event with the maximum
 * interval is re-fired whenever another event's deadline changes or an event is added or removed,
 * and the watchdog's own state switches the timer on and off. So the timer only runs while there
 * has been activity within the last MaxInterval. GroupingEventHosts keeps one guarded and one
 * unguarded host and picks one by Rgc.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;


namespace JetBrains.Threading
{
  public class GroupingEventHost
  {
    internal static readonly bool OptionTrace;
    private readonly Lifetime myLifetime;

    /// <summary>
    /// Captured at construction; OnClockTimerTick asserts it runs on this dispatcher.
    /// </summary>
    [NotNull] private readonly JetDispatcher Dispatcher = JetDispatcher.CurrentDispatcher;
    [NotNull] private readonly ClockTimer myClockTimer;
    private int myDebugTotalEvents, myDebugTotalThroughput;
    private readonly List<GroupingEvent> myEvents = new List<GroupingEvent>();
    [CanBeNull] public readonly ReentrancyGuard ReentrancyGuard;
    private readonly LocalReentrancyGuard myExecuteExpiredEventsLocalGuard = new LocalReentrancyGuard();
    private bool myIsWaitingOnReentrancyGuard;
    /// <summary>
    /// Guards myEvents, which is changed from AddEvent and RemoveEvent and scanned on timer ticks.
    /// </summary>
    private SpinWaitLock myLock;
    private readonly GroupingEvent myWatchdogEvent;

    public GroupingEventHost(Lifetime lifetime, bool isGuarded)
    {
      ReentrancyGuard = isGuarded ? Threading.ReentrancyGuard.Current : null;

      myLifetime = lifetime.AssertEverTerminated("GroupingEventHost");

      myClockTimer = new ClockTimer(myLifetime, OnClockTimerTick);

      // While this call runs, myWatchdogEvent is still null, which is why AddEvent checks it.
      myWatchdogEvent = CreateEvent(myLifetime, "WatchdogEvent", GroupingEvent.MaxInterval);
    }

    [NotNull]
    public GroupingEvent CreateEvent([NotNull] Lifetime lifetime, [NotNull] String name, TimeSpan interval, [CanBeNull] Action FFirstHandler = null)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      // The event ends when either the host's lifetime or the caller's lifetime ends.
      return new GroupingEvent(Lifetimes.CreateIntersection(myLifetime, lifetime), this, name, interval, FFirstHandler);
    }

    internal void AddEvent([NotNull] GroupingEvent evt)
    {
      if (evt == null)
        throw new ArgumentNullException("evt");

      int count;
      myLock.Enter();
      try
      {
        // Adding the same event twice throws instead of adding a duplicate entry.
        if (myEvents.Contains(evt))
          throw new InvalidOperationException("The event {0} has already been added to the host.".FormatEx(evt.ToString().QuoteIfNeeded()));
        myEvents.Add(evt);
        count = myEvents.Count;
      }
      finally
      {
        myLock.Exit();
      }
      if (OptionTrace)
        Logger.LogMessage("[GEH] Added {0}, now {1}, total {2}.", evt, count, Interlocked.Increment(ref myDebugTotalEvents));
      // Null only if AddEvent runs during the constructor's CreateEvent call for the watchdog
      // itself.
      if (myWatchdogEvent != null)
        myWatchdogEvent.FireIncoming();
    }

    internal void OnDeadlineChanged([NotNull] GroupingEvent evt)
    {
      if (evt == null)
        throw new ArgumentNullException("evt");

      if (OptionTrace)
        Interlocked.Increment(ref myDebugTotalThroughput);
      // A change on the watchdog switches the timer to match whether the watchdog is waiting; a
      // change on any other event re-fires the watchdog, which brings the call back here. When the
      // watchdog finally expires and executes, its deadline becomes 0 and the timer is switched
      // off.
      if (evt == myWatchdogEvent)
      {
        myClockTimer.IsEnabled = myWatchdogEvent.IsWaiting();
        return;
      }

      myWatchdogEvent.FireIncoming();
    }

    internal void RemoveEvent([NotNull] GroupingEvent evt)
    {
      if (evt == null)
        throw new ArgumentNullException("evt");

      bool result;
      int count;
      myLock.Enter();
      try
      {
        result = myEvents.Remove(evt);
        count = myEvents.Count;
      }
      finally
      {
        myLock.Exit();
      }
      if (OptionTrace)
        Logger.LogMessage("[GEH] Removed {0}, now {1}, throughput {2}.", evt, count, myDebugTotalThroughput);
      // The watchdog is re-fired only when the event was actually in the list.
      if (result)
        myWatchdogEvent.FireIncoming();
    }

    private void ExecuteExpiredEvents()
    {
      GroupingEvent[] events;
      {
        // The expired events are snapshotted under the lock and executed after it is released, so
        // handlers that create or end events, and so take the lock in AddEvent or RemoveEvent, do
        // not run while it is held.
        var datetimeNow = DateTime.UtcNow.Ticks;
        myLock.Enter();
        try
        {
          events = myEvents.Where(evt => evt.IsExpired(datetimeNow)).ToArray();
        }
        finally
        {
          myLock.Exit();
        }
      }
      if (OptionTrace)
        Logger.LogMessage("[GEH] Executing {0} expired events.", events.Length);
      foreach (var evt in events)
        evt.Execute();
    }

    private void OnClockTimerTick()
    {
      Dispatcher.AssertAccess();

      // An execution is already queued on the reentrancy guard, so the tick does not queue
      // another.
      if (myIsWaitingOnReentrancyGuard)
        return;

      bool hasExpired = false;
      var datetimeNow = DateTime.UtcNow.Ticks;
      myLock.Enter();
      try
      {
        // Only checks whether any event has expired; ExecuteExpiredEvents scans again when it
        // runs, because deadlines may change in between.
        foreach (var evt in myEvents)
          if (evt.IsExpired(datetimeNow))
          {
            hasExpired = true;
            break;
          }
      }
      finally
      {
        myLock.Exit();
      }
      if (hasExpired)
      {
        if (ReentrancyGuard != null)
        {
          // The flag stays set until the queued action starts, which then clears it and runs the
          // expired events.
          myIsWaitingOnReentrancyGuard = true;
          ReentrancyGuard.ExecuteOrQueue("GroupingEventHost.ExecuteExpiredEvents",
            () =>
            {
              myIsWaitingOnReentrancyGuard = false;
              ExecuteExpiredEvents();
            });
        }
        else
          myExecuteExpiredEventsLocalGuard.TryExecute(ExecuteExpiredEvents);
      }
    }

    private class ClockTimer
    {
      /// <summary>
      /// Tick period of the underlying WinForms timer; the watchdog decides when it runs.
      /// </summary>
      private static readonly TimeSpan Interval = TimeSpan.FromMilliseconds(10);

      public ClockTimer([NotNull] Lifetime lifetime, [NotNull] Action onTick)
      {
        myDispatcher = JetDispatcher.CurrentDispatcher;
        myTimer.Interval = (Int32) Interval.TotalMilliseconds;

        if (lifetime == null)
          throw new ArgumentNullException("lifetime");
        if (onTick == null)
          throw new ArgumentNullException("onTick");
        myOnTick = onTick;

        myLifetime = lifetime;
        myTimer.Tick += OnTimerTick;
        myLifetime.Add(myTimer);
      }

      public bool IsEnabled
      {
        get { return myIsEnabledDesiredState; }
        set
        {
          // Only the desired state is stored here; the WinForms timer itself is switched on the
          // dispatcher.
          if (myIsEnabledDesiredState == value)
            return;
          if (myLifetime.IsTerminated)
            return;
          myIsEnabledDesiredState = value;

          if (myDispatcher.IsAsyncBehaviorProhibited)
            return;
          // At most one marshalled update is pending; further changes only update the desired
          // state, which that update reads when it runs.
          if (Interlocked.CompareExchange(ref myIsMarshalling, 1, 0) != 0)
            return;

          if (!myDispatcher.IsAsyncBehaviorProhibited)
            myDispatcher.BeginInvoke("GroupingEventHost.ClockTimer.IsEnabled", () =>
            {
              if (myLifetime.IsTerminated)
                return;
              // Reset before reading the desired state, so a change made after this point queues a
              // new update rather than being missed.
              myIsMarshalling = 0;

              var enabled = myIsEnabledDesiredState;
              if (myTimer.Enabled != enabled)
              {
                myTimer.Enabled = enabled;
                if (OptionTrace)
                  Logger.LogMessage("[GEH.CT] Timer.Enabled = {0}.", enabled);
              }
            });
        }
      }

      private void OnTimerTick(Object sender, EventArgs e)
      {
        try
        {
          // The timer can still tick before a pending disable is applied, so ticks are ignored
          // once the desired state is off.
          if (myIsEnabledDesiredState)
            myOnTick();
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }

      private readonly Lifetime myLifetime;
      private readonly JetDispatcher myDispatcher;
      private bool myIsEnabledDesiredState;
      private Int32 myIsMarshalling;
      [NotNull] private readonly Action myOnTick;

      [NotNull] private readonly System.Windows.Forms.Timer myTimer = new System.Windows.Forms.Timer();
    }
  }

  public class GroupingEventHosts
  {
    public GroupingEventHosts(Lifetime lifetime)
    {
      // Rgc.Guarded gets a host that runs expired events through the current ReentrancyGuard;
      // Rgc.Invariant gets one that runs them under its local guard.
      myHosts.Add(lifetime, Rgc.Guarded, new GroupingEventHost(lifetime, true));
      myHosts.Add(lifetime, Rgc.Invariant, new GroupingEventHost(lifetime, false));
    }

    [NotNull]
    public GroupingEvent CreateEvent([NotNull] Lifetime lifetime, [NotNull] String name, TimeSpan interval, Rgc guarding, [CanBeNull] Action FFirstHandler)
    {
      // Picks the host for the guarding mode; the message names the mode when no host exists for
      // it.
      return myHosts.GetValue(guarding, "There is no grouping events host for the {0} guarding mode.".FormatEx(guarding)).CreateEvent(lifetime, name, interval, FFirstHandler);
    }

    [NotNull] public GroupingEventHost this[Rgc guarding]
    {
      get
      {
        return myHosts.GetValue(guarding, "There is no grouping events host for the {0} guarding mode.".FormatEx(guarding));
      }
    }

    private readonly Dictionary<Rgc, GroupingEventHost> myHosts = new Dictionary<Rgc, GroupingEventHost>();
  }
}
