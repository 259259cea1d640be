/*
 * Subscription handle for one event id or argument type. The bus supplies the add and remove
 * callbacks. Every Subscribe overload leads into the one that takes a mode and a handler that
 * receives the id. Simple is the default mode, and the id is dropped when the handler does not
 * take it.
 */
using System;
using JetBrains.DataFlow;
using JetBrains.Util.EventBus.Execution;

namespace JetBrains.Util.EventBus.Impl
{
  internal class EventRef<TEventArgs> : IEventRef<TEventArgs>
  {
    public EventRef(Action<IEventSubscribtion<TEventArgs>> addSubscribtion,
                    Action<IEventSubscribtion<TEventArgs>> removeSubscribtion)
    {
      myAddSubscribtion = addSubscribtion;
      myRemoveSubscribtion = removeSubscribtion;
    }

    public void Subscribe(Lifetime lifetime, Action<TEventArgs> handler)
    {
      Subscribe(lifetime, (id, args) => handler(args));
    }

    public void Subscribe(Lifetime lifetime, Action<EventId, TEventArgs> handler)
    {
      Subscribe(lifetime, ExecutionMode.Simple, handler);
    }

    public void Subscribe(Lifetime lifetime, ExecutionMode mode, Action<TEventArgs> handler)
    {
      Subscribe(lifetime, mode, (id, args) => handler(args));
    }

    public void Subscribe(Lifetime lifetime, ExecutionMode mode, Action<EventId, TEventArgs> handler)
    {
      // Disposing the subscription calls the remove callback. The subscription is registered with
      // the lifetime before it is added to the bus.
      var subscribtion = new EventSubscribtionImpl<TEventArgs>(handler, mode, impl => myRemoveSubscribtion(impl));
      lifetime.Add(subscribtion);
      myAddSubscribtion(subscribtion);
    }

    private readonly Action<IEventSubscribtion<TEventArgs>> myAddSubscribtion;
    private readonly Action<IEventSubscribtion<TEventArgs>> myRemoveSubscribtion;
  }
}
