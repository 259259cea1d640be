/*
 * Extension methods for the event bus. They fire an event into a context that may be absent,
 * subscribe a handler either by argument type or by a specific event id, with an optional
 * execution mode, and test whether one event descends from another.
 */
using System;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util.EventBus.Execution;

namespace JetBrains.Util.EventBus
{
  public static class EventBusExtensions
  {
    public static void Fire<T>([CanBeNull] this IEventContext context,
                               [NotNull] EventId<T> eventId,
                               T args)
    {
      // A null context makes firing a no-op. This check comes before the id check, so a null id
      // with a null context does not throw.
      if (context == null) return;
      if (eventId == null) throw new ArgumentNullException("eventId");

      context.Invoke(eventId, args);
    }

    public static void Fire<T>([NotNull] this EventId<T> eventId,
      [CanBeNull] IEventContext context,
      T args)
    {
      if (context == null) return;
      if (eventId == null) throw new ArgumentNullException("eventId");

      context.Invoke(eventId, args);
    }

    /// <summary>
    /// Overloads keyed only by TEventArgs go through bus.Event&lt;TEventArgs&gt;(), and overloads
    /// that take an EventId go through bus.Event(eventId). Each one passes the lifetime, the mode
    /// and the handler on unchanged.
    /// </summary>
    public static void Subscribe<TEventArgs>(this IEventBus bus, Lifetime lifetime, Action<TEventArgs> action)
    {
      bus.Event<TEventArgs>().Subscribe(lifetime, action);
    }

    /// <summary>
    /// This handler form takes an EventId along with the arguments.
    /// </summary>
    public static void Subscribe<TEventArgs>(this IEventBus bus, Lifetime lifetime, Action<EventId, TEventArgs> action)
    {
      bus.Event<TEventArgs>().Subscribe(lifetime, action);
    }

    public static void Subscribe<TEventArgs>(
      this IEventBus bus, Lifetime lifetime, ExecutionMode executionMode, Action<TEventArgs> action)
    {
      bus.Event<TEventArgs>().Subscribe(lifetime, executionMode, action);
    }

    public static void Subscribe<TEventArgs>(
      this IEventBus bus, Lifetime lifetime, ExecutionMode executionMode, Action<EventId, TEventArgs> action)
    {
      bus.Event<TEventArgs>().Subscribe(lifetime, executionMode, action);
    }

    public static void Subscribe<TEventArgs>(
      this IEventBus bus, Lifetime lifetime, EventId<TEventArgs> eventId, Action<TEventArgs> action)
    {
      bus.Event(eventId).Subscribe(lifetime, action);
    }

    public static void Subscribe<TEventArgs>(
      this IEventBus bus, Lifetime lifetime, EventId<TEventArgs> eventId, Action<EventId, TEventArgs> action)
    {
      bus.Event(eventId).Subscribe(lifetime, action);
    }

    public static void Subscribe<TEventArgs>(
      this IEventBus bus, Lifetime lifetime, EventId<TEventArgs> eventId, ExecutionMode executionMode,
      Action<TEventArgs> action)
    {
      bus.Event(eventId).Subscribe(lifetime, executionMode, action);
    }

    public static void Subscribe<TEventArgs>(
      this IEventBus bus, Lifetime lifetime, EventId<TEventArgs> eventId, ExecutionMode executionMode,
      Action<EventId, TEventArgs> action)
    {
      bus.Event(eventId).Subscribe(lifetime, executionMode, action);
    }

    public static bool IsSubEventOf([NotNull]this EventId id, [NotNull] EventId parent)
    {
      if (id == null) throw new ArgumentNullException("id");
      if (parent == null) throw new ArgumentNullException("parent");

      // Walks the parent chain starting at id itself, so an id counts as a sub-event of itself.
      // Here == compares references, because EventId does not overload the operator, unlike its
      // name-based Equals.
      for (var current = id; current != null; current = current.ParentEvent)
      {
        if (current == parent)
          return true;
      }

      return false;
    }
  }
}
