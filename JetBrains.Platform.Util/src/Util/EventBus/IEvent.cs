/*
 * Pairs an event's id with a way to raise it with arguments.
 */
namespace JetBrains.Util.EventBus
{
  public interface IEvent<TEventArgs>
  {
    EventId<TEventArgs> EventId { get; }
    void Raise(TEventArgs eventArgs);
  }
}
