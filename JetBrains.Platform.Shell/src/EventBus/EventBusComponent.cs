/*
 * Shell component that implements IEventBus by forwarding each call unchanged to one EventBusImpl,
 * which it creates on construction and owns.
 */
namespace JetBrains.Application.EventBus
{
  using System;
  using JetBrains.Annotations;
  using JetBrains.Util;
  using JetBrains.Util.EventBus;
  using JetBrains.Util.EventBus.Impl;

  [ShellComponent]
  public class EventBusComponent : IEventBus
  {
    [NotNull]
    readonly EventBusImpl myEventBus;

    public EventBusComponent()
    {
      myEventBus = new EventBusImpl();
    }

    public void Invoke<T>(EventId<T> eventId, T args)
    {
      myEventBus.Invoke(eventId, args);
    }

    /// <summary>
    /// The finish arguments are passed on as a Func, so when they are computed is left to
    /// EventBusImpl.
    /// </summary>
    public IEventContext InvokeStartFinish<TStartArgs, TFinishArgs>(EventId<TStartArgs> startEventId, EventId<TFinishArgs> finishEventId, TStartArgs args, Func<TFinishArgs> finishArgs)
    {
      return myEventBus.InvokeStartFinish(startEventId, finishEventId, args, finishArgs);
    }

    public IEventRef<T> Event<T>(EventId<T> eventId)
    {
      return myEventBus.Event(eventId);
    }

    public IEventRef<T> Event<T>()
    {
      return myEventBus.Event<T>();
    }

    /// <summary>
    /// Disposes the inner bus together with the component. The bus is not recreated afterwards.
    /// </summary>
    public void Dispose()
    {
      myEventBus.Dispose();
    }
  }
}
