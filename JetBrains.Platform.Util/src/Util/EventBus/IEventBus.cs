namespace JetBrains.Util.EventBus
{
  /// <summary>
  /// Events by id, or by the type of their arguments, with their subscriptions.
  /// </summary>
  public interface IEventBus : IEventContext
  {
    IEventRef<T> Event<T>(EventId<T> eventId);
    IEventRef<T> Event<T>();
  }
}
