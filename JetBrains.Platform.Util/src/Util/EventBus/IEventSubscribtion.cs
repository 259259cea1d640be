using System;

namespace JetBrains.Util.EventBus
{
  /// <summary>
  /// A handler subscribed to events; disposing it unsubscribes.
  /// </summary>
  public interface IEventSubscribtion : IDisposable
  {
    void Invoke(EventId eventId, object eventArgs);
  }

  public interface IEventSubscribtion<T> : IEventSubscribtion
  {
    void Invoke(EventId eventId, T eventArgs);
  }
}
