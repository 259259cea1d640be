/*
 * Debounces a notification: each firing sets a deadline of now plus Interval, and the owning
 * GroupingEventHost's clock timer later runs the handler once and fires Outgoing after that
 * deadline passes. FireIncoming moves a pending deadline later, FireIncomingDontProlongate keeps
 * an existing one, and CancelIncoming drops it. The deadline is one long holding UTC ticks, where
 * 0 means nothing is pending, and it is read and written with Interlocked calls from any thread.
 * Each deadline change calls the host's OnDeadlineChanged, and the event is registered with the
 * host only while its lifetime lasts.
 */
using System;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.Util;
using JetBrains.Util.Concurrency;

namespace JetBrains.Threading
{
  public sealed class GroupingEvent
  {
    /// <summary>
    /// Also the interval of the host's watchdog event, so no pending deadline of an accepted event
    /// can lie beyond the watchdog's deadline, which is re-armed on each change.
    /// </summary>
    public static readonly TimeSpan MaxInterval = TimeSpan.FromSeconds(16);

    /// <summary>
    /// The interval must be greater than zero and at most MaxInterval. The lifetime's bracket adds
    /// the event to the host and removes it when the lifetime ends.
    /// </summary>
    internal GroupingEvent([NotNull] Lifetime lifetime, [NotNull] GroupingEventHost host, [NotNull] String name, TimeSpan interval, [CanBeNull] Action FFirstHandler)
    {
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");
      if (name.IsEmpty())
        throw new ArgumentNullException("name");
      if (host == null)
        throw new ArgumentNullException("host");
      if (interval <= TimeSpan.Zero)
        throw new ArgumentOutOfRangeException("interval", interval, "The interval must be positive.");
      if (interval > MaxInterval)
        throw new ArgumentOutOfRangeException("interval", interval, "The interval must not exceed the MaxInterval limit {0}.".FormatEx(MaxInterval));

      myName = name;
      myHost = host;
      myInterval = interval;
      myFHandler = FFirstHandler;
      myLifetime = lifetime;

      myLifetime.AddAction(() => myFHandler = null); // Eliminate the strong reference

      myLifetime.AddBracket(
        () => myHost.AddEvent(this),
        () => myHost.RemoveEvent(this));
    }

    [NotNull]
    public GroupingEventHost Host
    {
      get
      {
        return myHost;
      }
    }

    [NotNull]
    public ISimpleSignal Incoming
    {
      get
      {
        // Created lazily and tied to the lifetime; firing this signal calls FireIncoming, so it
        // prolongs the deadline.
        if (myIncoming == null)
        {
          var incoming = new SimpleSignal("GroupingEventWithSignals.Incoming");
          myLifetime.Add(incoming);
          incoming.Advise(FireIncoming);
          myIncoming = incoming;
        }

        return myIncoming;
      }
    }

    [NotNull]
    public ISimpleSignal IncomingDontProlongate
    {
      get
      {
        if (myIncomingDontProlongate == null)
        {
          var incoming = new SimpleSignal("GroupingEventWithSignals.IncomingDontProlongate");
          myLifetime.Add(incoming);
          incoming.Advise(FireIncomingDontProlongate);
          myIncomingDontProlongate = incoming;
        }

        return myIncomingDontProlongate;
      }
    }

    public TimeSpan Interval
    {
      get
      {
        return myInterval;
      }
    }

    [NotNull]
    public String Name
    {
      get
      {
        return myName;
      }
    }

    [NotNull]
    public ISimpleSignal Outgoing
    {
      get
      {
        if (myOutgoing == null)
        {
          // Double-checked creation: the barrier and the volatile field make sure Execute, which
          // reads myOutgoing without the lock, never sees a signal before it has been created and
          // added to the lifetime.
          myLockOutgoingField.Enter();
          try
          {
            if (myOutgoing == null)
            {
              var outgoing = new SimpleSignal("GroupingEventWithSignals.Outgoing");
              myLifetime.Add(outgoing);
              Thread.MemoryBarrier();
              myOutgoing = outgoing;
            }
          }
          finally
          {
            myLockOutgoingField.Exit();
          }
        }

        return myOutgoing;
      }
    }

    public void CancelIncoming()
    {
      // With the deadline at 0 the event is no longer waiting, so a later Execute returns without
      // running the handler.
      Interlocked.Exchange(ref myDeadline, 0);
      if (myLazyIsWaiting != null)
        myLazyIsWaiting.Value = IsWaiting();
      if (GroupingEventHost.OptionTrace)
        Logger.LogMessage("[GroupingEvent] {0} cancelled.");
    }

    public IProperty<bool> CreateIsWaitingProperty()
    {
      // Each call returns the same property, and every later deadline change updates its value.
      return myLazyIsWaiting ?? (myLazyIsWaiting = new Property<bool>("GroupingEvent.LazyIsWaiting", IsWaiting()));
    }

    /// <summary>Starts or prolongates the deadline.</summary>
    public void FireIncoming()
    {
      // With a two-second interval, firing at 10:00:00 and again at 10:00:01 moves the deadline to
      // 10:00:03, so the handler runs once.
      DateTime deadline = DateTime.UtcNow + Interval;
      Interlocked.Exchange(ref myDeadline, deadline.Ticks);
      if (myLazyIsWaiting != null)
        myLazyIsWaiting.Value = IsWaiting();
      if (GroupingEventHost.OptionTrace)
        Logger.LogMessage("[GroupingEvent] {0} schedulled for {1}.", this, deadline.ToString("s"));
      myHost.OnDeadlineChanged(this);
    }

    /// <summary>Only starts the deadline. Prolongation is ignored.</summary>
    public void FireIncomingDontProlongate()
    {
      DateTime deadline = DateTime.UtcNow + Interval;
      // The new deadline is written only if the stored value is still 0.
      if (Interlocked.CompareExchange(ref myDeadline, deadline.Ticks, 0) != 0)
      {
        // There is already a deadline.
        return;
      }
      if (myLazyIsWaiting != null)
        myLazyIsWaiting.Value = IsWaiting();
      if (GroupingEventHost.OptionTrace)
        Logger.LogMessage("[GroupingEvent] {0} schedulled for {1}.", this, deadline.ToString("s"));
      myHost.OnDeadlineChanged(this);
    }

    public bool IsWaiting()
    {
      return (Interlocked.Read(ref myDeadline) != 0);
    }

    internal void Execute()
    {
      try
      {
        // Keeps an event from running again from inside its own handler or Outgoing subscribers.
        if (myIsExecuting)
          return;
        // The deadline is cleared before the handler runs, so a FireIncoming made by the handler
        // schedules a new run instead of being wiped out.
        if (Interlocked.Exchange(ref myDeadline, 0) == 0)
          return;
        // Notifies the host so its watchdog is re-armed and the clock timer keeps running.
        myHost.OnDeadlineChanged(this);
        if (GroupingEventHost.OptionTrace)
          Logger.LogMessage("[GroupingEvent] {0} is executing.", this);
        myIsExecuting = true;
        try
        {
          try
          {
            var handler = myFHandler;
            if (handler != null) handler();
          }
          catch (Exception e)
          {
            // A failing handler is only logged, and Outgoing still fires below.
            Logger.LogException(e);
          }

          var outgoing = myOutgoing;
          if (outgoing != null) outgoing.Fire(true, null);
        }
        finally
        {
          myIsExecuting = false;
        }
      }
      catch (Exception e)
      {
        Logger.LogException(e);
      }
      finally
      {
        if (myLazyIsWaiting != null)
          myLazyIsWaiting.Value = IsWaiting();
      }
    }

    internal Boolean IsExpired(Int64 datetimeNow)
    {
      var deadline = Interlocked.Read(ref myDeadline);
      // A deadline equal to the given tick count counts as expired: deadline 100 with now 100
      // gives true. A deadline of 0 never expires.
      return deadline != 0 && !(deadline > datetimeNow);
    }

    public override string ToString()
    {
      return "GroupingEvent({0} interval {1})".FormatEx(Name.QuoteIfNeeded(), Interval);
    }

    /// <summary>
    /// UTC ticks of the pending deadline, or 0 when none; accessed only through Interlocked.
    /// </summary>
    private long myDeadline;
    [CanBeNull]
    private Action myFHandler;
    private readonly GroupingEventHost myHost;
    [CanBeNull]
    private ISimpleSignal myIncoming;
    [CanBeNull]
    private ISimpleSignal myIncomingDontProlongate;
    private readonly TimeSpan myInterval;
    private bool myIsExecuting;
    private IProperty<bool> myLazyIsWaiting;
    private SpinWaitLock myLockOutgoingField;
    [NotNull] private readonly String myName;
    [CanBeNull] private volatile ISimpleSignal myOutgoing;
    private readonly Lifetime myLifetime;
  }

}
