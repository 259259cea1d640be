/*
 * An event bound to one event id that passes Raise to a callback given by its creator, along with
 * itself and the arguments, so the callback can tell which event fired.
 */
using System;

namespace JetBrains.Util.EventBus.Impl
{
  public class EventImpl<TEventArgs> : IEvent<TEventArgs>
  {
    internal EventImpl(EventId<TEventArgs> eventId, Action<EventImpl<TEventArgs>, TEventArgs> invoke)
    {
      if (eventId == null) throw new ArgumentNullException("eventId");
      if (invoke == null) throw new ArgumentNullException("invoke");
      myEventId = eventId;
      myInvoke = invoke;
    }

    private readonly EventId<TEventArgs> myEventId;

    public EventId<TEventArgs> EventId
    {
      [System.Diagnostics.DebuggerStepThrough]
      get { return myEventId; }
    }

    private readonly Action<EventImpl<TEventArgs>, TEventArgs> myInvoke;

    private bool myIsDisposed;

    public void Raise(TEventArgs eventArgs)
    {
      // Throws ObjectDisposedException once the disposed flag is set, naming the event id in the
      // message.
      if (myIsDisposed)
        throw new ObjectDisposedException(String.Format("Event {0} is disposed.", myEventId));

      myInvoke(this, eventArgs);
    }
  }
}
