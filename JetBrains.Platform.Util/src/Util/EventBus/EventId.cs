/*
 * Named identifiers for bus events. Each is typed by its argument type and may be linked to a
 * parent event. Equality and hashing use only the name, and the generic subclass also requires the
 * same closed type. Sub-events are created from a parent, must have an argument type assignable to
 * the parent's, and expose that parent through ParentEvent.
 */
using System;

namespace JetBrains.Util.EventBus {
  
  public abstract class EventId
  {
    protected string myEventName;
    protected EventId myParentEvent;

    /// <summary>
    /// The constructor is internal, so code outside this assembly creates ids through
    /// EventId&lt;TEventArgs&gt;. A null name throws.
    /// </summary>
    internal EventId(string eventName)
    {
      if (eventName == null) throw new ArgumentNullException("eventName");
      myEventName = eventName;
    }

    public string EventName {
      get { return myEventName; }
    }

    public EventId ParentEvent {
      get { return myParentEvent; }
    }

    public abstract Type GetEventArgsType();


    public bool Equals(EventId other) {
      if (ReferenceEquals(null, other)) {
        return false;
      }
      if (ReferenceEquals(this, other)) {
        return true;
      }
      // Compares names only. The parent and the argument type are not considered here.
      return Equals(other.myEventName, myEventName);
    }

    public override bool Equals(object obj) {
      if (ReferenceEquals(null, obj)) {
        return false;
      }
      if (ReferenceEquals(this, obj)) {
        return true;
      }

      if (!(obj is EventId))
        return false;

      return Equals((EventId) obj);
    }

    public override int GetHashCode() {
      return myEventName == null ? 0 : myEventName.GetHashCode();
    }

    public override string ToString()
    {
      return myEventName;
    }
  }

  public sealed class EventId<TEventArgs> : EventId
  {
    public EventId(string eventName)
      : base(eventName) {
      
    }

    public EventId<TSubEventType> CreateSubEvent<TSubEventType>(string eventName)
      where TSubEventType : TEventArgs
    {
      // This is the only place where the parent link is set, through the object initializer. The
      // constraint keeps sub-event arguments assignable to the parent's argument type.
      return new EventId<TSubEventType>(eventName) { myParentEvent = this};
    }

    public override Type GetEventArgsType()
    {
      return typeof(TEventArgs);
    }

    public bool Equals( EventId<TEventArgs> other )
    {
      return base.Equals(other);
    }

    public override bool Equals(object obj)
    {
      // ReSharper disable HeuristicUnreachableCode
      if (ReferenceEquals(null, obj))
      {
        return false;
      }
      if (ReferenceEquals(this, obj))
      {
        return true;
      }

      // An object of another closed type, such as EventId<string> compared with EventId<int>,
      // becomes null through "as". It is therefore unequal even when the names are the same.
      return Equals( obj as EventId<TEventArgs> );
      // ReSharper restore HeuristicUnreachableCode
    }

    public override int GetHashCode()
    {
      return base.GetHashCode();
    }
  }
}
