/*
 * Bundles threading services for the IThreading interface. It holds a timed-actions host and
 * grouping-event hosts tied to the constructor's lifetime, plus a recurring-activity flag
 * property. It also keeps a reentrancy guard and a dispatcher, both taken at construction.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Threading
{
  public class Invocator : IThreading
  {
    [NotNull] private readonly Lifetime myLifetime;
    [NotNull] private readonly TimedActionsHost myTimedActionsHost;
    [NotNull] private readonly GroupingEventHosts myGroupingEvents;

    [NotNull]
    private readonly IProperty<bool> myIsRecurringActivityAllowed = new Property<bool>("Threading.IsRecurringActivityAllowed");

    /// <summary>
    /// Read once in the field initializer, so later reads return the guard current when this object
    /// was built, not the caller's.
    /// </summary>
    private readonly ReentrancyGuard myReentrancyGuard = ReentrancyGuard.Current;
    private readonly JetDispatcher myDispatcher = JetDispatcher.CurrentDispatcher;

    public Invocator([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      myLifetime = lifetime.AssertEverTerminated("Theading");

      myTimedActionsHost = new TimedActionsHost(myLifetime);
      myGroupingEvents = new GroupingEventHosts(lifetime);
    }

    [NotNull]
    public TimedActionsHost TimedActions
    {
      get { return myTimedActionsHost; }
    }

    public GroupingEventHosts GroupingEvents
    {
      get { return myGroupingEvents; }
    }

    [NotNull]
    public ReentrancyGuard ReentrancyGuard
    {
      get { return myReentrancyGuard; }
    }

    [NotNull]
    public JetDispatcher Dispatcher
    {
      get { return myDispatcher; }
    }

    public IProperty<bool> IsRecurringActivityAllowed { get { return myIsRecurringActivityAllowed; } }

    /// <summary>
    /// Not stored: every read returns the shared ThreadManager.Instance.
    /// </summary>
    public ThreadManager ThreadManager { get { return ThreadManager.Instance; } }
  }
}
