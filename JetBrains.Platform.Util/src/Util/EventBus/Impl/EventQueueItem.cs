/*
 * Pairs an event id with its argument, stored as an untyped object.
 */
namespace JetBrains.Util.EventBus.Impl
{
  public struct EventQueueItem
  {
    public readonly EventId EventId;
    public readonly object Args;

    public EventQueueItem(EventId eventId, object args)
    {
      EventId = eventId;
      Args = args;
    }
  }
}
