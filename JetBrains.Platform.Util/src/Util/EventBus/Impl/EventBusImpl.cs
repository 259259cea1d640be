/*
 * Keeps a table from each registered event id to the subscriptions that receive it, and a table
 * from argument type to subscriptions made by type. Subscribing to an id adds the subscription to
 * that id and to every registered id whose parent chain reaches it. Subscribing by type adds it to
 * every registered id with a matching argument type and records it for ids registered later. A new
 * id, registered on first use in Event or Invoke, is seeded from matching type subscriptions and
 * from its registered ancestors. Invoke calls only the exact id's list, so raising a child reaches
 * the parent's subscribers but not the reverse.
 */
using System;
using System.Collections.Generic;
using JetBrains.Threading;
using JetBrains.Util.Extension;

namespace JetBrains.Util.EventBus.Impl
{
  public class EventBusImpl : IEventBus
  {
    private readonly object mySync = new object();
    private readonly Dictionary<EventId, List<IEventSubscribtion>> myEventIdToSubscribtions =
      new Dictionary<EventId, List<IEventSubscribtion>>();

    private readonly Dictionary<Type, List<IEventSubscribtion>> myArgTypeToSubscribtions =
      new Dictionary<Type, List<IEventSubscribtion>>();

    public IEventRef<T> Event<T>(EventId<T> eventId)
    {
      if (eventId == null) throw new ArgumentNullException("eventId");
      // The id must be in the table before subscribing, because GetEventIds finds only registered
      // keys, and the id itself matches only once it is a key.
      RegisterEvent(eventId);

      return new EventRef<T>(s =>
      {
        lock (mySync)
        {
          // This covers only ids that already exist. Descendants registered later pick up the
          // subscription when RegisterEventInternal copies from their ancestors.
          var idList = GetEventIds(eventId);
          foreach (var id in idList) AddEventSubscribtion(id, s);
        }
      },
        s =>
        {
          lock (mySync)
          {
            var idList = GetEventIds(eventId);
            foreach (var id in idList) RemoveEventSubscribtion(id, s);
          }
        }
        );
    }

    public IEventRef<T> Event<T>()
    {
      return new EventRef<T>(s =>
      {
        lock (mySync)
        {
          // Registers nothing itself. It attaches to matching ids that exist now and records the
          // subscription by type for later ones.
          List<EventId> idList = GetEventIdsByType<T>();

          if (!myArgTypeToSubscribtions.ContainsKey(typeof (T)))
            myArgTypeToSubscribtions.Add(typeof (T), new List<IEventSubscribtion>());

          myArgTypeToSubscribtions[typeof(T)].Add(s);

          foreach (var id in idList)
            AddEventSubscribtion(id, s);
        }
      },
        s =>
        {
          lock (mySync)
          {
            List<EventId> idList = GetEventIdsByType<T>();

            if (myArgTypeToSubscribtions.ContainsKey(typeof (T)))
              myArgTypeToSubscribtions[typeof (T)].Remove(s);

            foreach (var id in idList)
              RemoveEventSubscribtion(id, s);
          }
        });
    }

    /// <summary>
    /// Returns the id itself and all registered descendants. For example, if B.ParentEvent is A,
    /// asking for A yields both A and B.
    /// </summary>
    private List<EventId> GetEventIds<T>(EventId<T> id)
    {
      lock (mySync)
      {
        var result = new List<EventId>();
        foreach (EventId curId in myEventIdToSubscribtions.Keys)
          if (IsParentEvent(curId, id))
            result.Add(curId);
        return result;
      }
    }

    /// <summary>
    /// Walks the parent chain from the child, starting at the child itself, so every id counts as
    /// its own parent.
    /// </summary>
    private bool IsParentEvent(EventId childEvent, EventId parentEvent)
    {
      for (EventId curId = childEvent; curId != null; curId = curId.ParentEvent)
        if (curId == parentEvent)
          return true;
      return false;
    }

    private List<EventId> GetEventIdsByType<T>()
    {
      lock (mySync)
      {
        var result = new List<EventId>();
        foreach (EventId eventId in myEventIdToSubscribtions.Keys)
          if (IsMatchByType(eventId.GetEventArgsType(), typeof (T)))
            result.Add(eventId);
        return result;
      }
    }

    /// <summary>
    /// For an interface, the match is by the interface's simple name through GetInterface, or by
    /// equal types. For a class, the type must be equal or a subclass. For example, subscribing
    /// with Exception matches an id whose argument type is ArgumentException.
    /// </summary>
    private static bool IsMatchByType(Type eventType, Type subscriberType)
    {
      if (subscriberType.IsInterface)
      {
        if (eventType.GetInterface(subscriberType.Name) != null || eventType == subscriberType)
          return true;
      }
      else
      {
        if (eventType == subscriberType || eventType.IsSubclassOf(subscriberType))
          return true;
      }

      return false;
    }

    /// <summary>
    /// Creates the list on first use. Nothing here prevents adding the same subscription twice.
    /// </summary>
    private void AddEventSubscribtion(EventId eventId, IEventSubscribtion eventSubscribtion)
    {
      lock (mySync)
      {
        List<IEventSubscribtion> list;
        if (!myEventIdToSubscribtions.TryGetValue(eventId, out list))
        {
          list = new List<IEventSubscribtion>();
          myEventIdToSubscribtions.Add(eventId, list);
        }

        list.Add(eventSubscribtion);
      }
    }

    private void RemoveEventSubscribtion(EventId eventId, IEventSubscribtion subscribtion)
    {
      lock (mySync)
      {
        List<IEventSubscribtion> list;
        if (!myEventIdToSubscribtions.TryGetValue(eventId, out list))
          return;

        // List.Remove drops only the first occurrence of the subscription.
        list.Remove(subscribtion);
      }
    }

    private void InvokeEventNow(EventId eventId, object eventArgs)
    {
      IEventSubscribtion[] subscribtions;
      lock (mySync)
      {
        if (!myEventIdToSubscribtions.TryGetValue(eventId, out var list))
          return;
        // Takes a copy under the lock and runs handlers outside it, so a handler can subscribe,
        // unsubscribe or raise events without changing the list while it is being enumerated.
        subscribtions = list.ToArray();
      }

      foreach (var subscribtion in subscribtions)
        try
        {
          subscribtion.Invoke(eventId, eventArgs);
        }
        catch (Exception e)
        {
          // Logs the exception and keeps going, so one failing handler does not stop the later
          // ones.
          Logger.LogException(e);
        }
    }

    /// <summary>
    /// Precondition: the id is not yet a key, because Dictionary.Add would throw. RegisterEvent
    /// checks this under the same lock. The HashSet ensures a subscription reached both by type and
    /// through an ancestor is added only once.
    /// </summary>
    private void RegisterEventInternal<T>(EventId<T> eventId)
    {
      lock (mySync)
      {
        myEventIdToSubscribtions.Add(eventId, new List<IEventSubscribtion>());

        Type eventArgType = eventId.GetEventArgsType();
        var addedSubscribtions = new HashSet<IEventSubscribtion>();

        // все подписки на подтип новой встречи нужно добавить в новую встречу
        foreach (var argTypeKeyValue in myArgTypeToSubscribtions.ToArray())
          if (IsMatchByType(typeof (T), argTypeKeyValue.Key))
            foreach (IEventSubscribtion subscribtion in argTypeKeyValue.Value)
              if (addedSubscribtions.Add(subscribtion))
                AddEventSubscribtion(eventId, subscribtion);

        // поместить все подписки на родителей в новую встречу
        foreach (var kvpair in myEventIdToSubscribtions.ToArray())
          if (IsParentEvent(eventId, kvpair.Key) && eventId != kvpair.Key)
            foreach (IEventSubscribtion subscribtion in kvpair.Value)
              if (addedSubscribtions.Add(subscribtion))
                AddEventSubscribtion(eventId, subscribtion);
      }
    }

    public void Invoke<T>(EventId<T> eventId, T args)
    {
      RegisterEvent(eventId);
      InvokeEventNow(eventId, args);
    }

    /// <summary>
    /// Checking and registering under one lock prevents two threads from registering the same id.
    /// </summary>
    private void RegisterEvent<T>(EventId<T> eventId)
    {
      lock (mySync)
        if (!myEventIdToSubscribtions.ContainsKey(eventId))
          RegisterEventInternal(eventId);
    }

    /// <summary>
    /// Raises the start event now and returns a context whose disposal raises the finish event.
    /// </summary>
    public IEventContext InvokeStartFinish<TStartArgs, TFinishArgs>(
      EventId<TStartArgs> startEventId, EventId<TFinishArgs> finishEventId, TStartArgs args,
      Func<TFinishArgs> finishArgs)
    {
      Invoke(startEventId, args);
      return new EventSubContextImpl<TFinishArgs>(this, finishEventId, finishArgs);
    }

    public void Dispose()
    {
    }
  }
}
