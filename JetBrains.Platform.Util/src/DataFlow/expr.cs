/*
 * Defines event argument types for observable collections and properties: add/remove notices with
 * an optional index, "before" variants that can be cancelled, and property-change notices that
 * carry an old value, a new value or both. The collection args are normally built by their public
 * constructors. Their static CreateAcknowledgementArgs factories instead start from default
 * values, hand back a setter closure that fills in the value (and index) later, and mark the
 * instance with IsAcknowledging. Property args record separately whether each side is present. On
 * every cancellable type, Cancel is one-way: once true, an attempt to reset it is logged and
 * ignored rather than thrown.
 */
using System;
using System.Diagnostics;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.DataFlow
{
  [DebuggerStepThrough]
  public class AddRemoveEventArgs<TValue> : EventArgs<TValue>
  {
    /// <summary>
    /// Set only by the CreateAcknowledgementArgs factories; it is protected so the derived classes'
    /// factories can set it on instances they create.
    /// </summary>
    protected bool myIsAcknowledging;
    private readonly AddRemove myAction;
    private readonly ICollectionEvents<TValue> myCollection;
    /// <summary>
    /// Opaque tag from the caller, such as the modification cookie that CollectionBridge passes to
    /// Target.Modify; this class only stores it and returns it.
    /// </summary>
    private readonly object myCookie;

    public AddRemoveEventArgs(ICollectionEvents<TValue> collection, AddRemove action, TValue value, object cookie)
      : base(value)
    {
      // Rejects any AddRemove value other than Add or Remove, for example an integer cast to the
      // enum, so that IsRemoving can treat every non-Add action as Remove.
      if ((action != AddRemove.Add) && (action != AddRemove.Remove))
      {
        throw new InvalidOperationException(
          "The action must be either Add or Remove.".FormatEx());
      }

      myCollection = collection;
      myAction = action;
      myCookie = cookie;
    }

    public AddRemove Action
    {
      get { return myAction; }
    }

    public ICollectionEvents<TValue> Collection
    {
      get { return myCollection; }
    }

    [CanBeNull]
    public object Cookie
    {
      get { return myCookie; }
    }

    public bool IsAcknowledging
    {
      get { return myIsAcknowledging; }
    }

    public bool IsAdding
    {
      get { return Action == AddRemove.Add; }
    }

    public bool IsRemoving
    {
      // Written as "not Add" rather than "is Remove"; the two are equivalent only because the
      // constructor admits no third action.
      get { return Action != AddRemove.Add; }
    }

    public static AddRemoveEventArgs<TValue> CreateAcknowledgementArgs(ICollectionEvents<TValue> collection,
      AddRemove action, object cookie, out Action<TValue> funcSetValue)
    {
      // The value starts as default(TValue), that is null or zero, and keeps it until the caller
      // invokes funcSetValue.
      var retval = new AddRemoveEventArgs<TValue>(collection, action, default(TValue), cookie);
      // The closure captures retval and writes the inherited myValue field directly, so the value
      // can be assigned after the args object already exists.
      funcSetValue = value => retval.myValue = value;
      // Set after construction, so args built through the public constructor always report
      // IsAcknowledging as false.
      retval.myIsAcknowledging = true;
      return retval;
    }
  }

  [DebuggerStepThrough]
  public class AddRemoveIndexEventArgs<TValue> : AddRemoveEventArgs<TValue>
  {
    /// <summary>
    /// Not readonly, because the acknowledgement factory's closure assigns it after construction.
    /// </summary>
    private int myIndex;

    public AddRemoveIndexEventArgs(ICollectionEvents<TValue> collection, AddRemove action, TValue value, int index,
      object cookie)
      : base(collection, action, value, cookie)
    {
      myIndex = index;
    }

    public int Index
    {
      get { return myIndex; }
    }

    public static AddRemoveIndexEventArgs<TValue> CreateAcknowledgementArgs(ICollectionEvents<TValue> collection,
      AddRemove action, object cookie, out Action<TValue, int> funcSetValueAndIndex)
    {
      // The index starts at 0 and the value at default(TValue); both change only when
      // funcSetValueAndIndex is called.
      var retval = new AddRemoveIndexEventArgs<TValue>(collection, action, default(TValue), 0, cookie);
      funcSetValueAndIndex = (value, index) =>
        {
          retval.myValue = value;
          retval.myIndex = index;
        };
      retval.myIsAcknowledging = true;
      return retval;
    }
  }

  [DebuggerStepThrough]
  public class BeforeAddRemoveEventArgs<TValue> : AddRemoveEventArgs<TValue>
  {
    private bool myCancel;

    public BeforeAddRemoveEventArgs(ICollectionEvents<TValue> collection, AddRemove action, TValue value, object cookie)
      : base(collection, action, value, cookie)
    {
    }

    public bool Cancel
    {
      get { return myCancel; }
      set
      {
        // Repeating the current value is a no-op, so setting true twice, or false on args that
        // were never cancelled, does nothing.
        if (value == myCancel)
          return;

        // Reached only when the args are cancelled and false is requested. The exception is
        // created and logged but never thrown, so the setter returns quietly and Cancel stays
        // true.
        if (myCancel)
        {
          // The message names the collection's assembly-qualified type, so the log shows which
          // collection's handler tried to uncancel.
          var exc = new InvalidOperationException(
            "Trying to uncancel a cancelled operation on the “{0}” collection.".FormatEx(
              Collection.GetType().AssemblyQualifiedName));
          Logger.LogException(exc);
          return;
        }

        myCancel = value;
      }
    }

    public static BeforeAddRemoveEventArgs<TValue> CreateAcknowledgementArgs(ICollectionEvents<TValue> collection,
      AddRemove action, object cookie, out Action<TValue> funcSetValue)
    {
      var retval = new BeforeAddRemoveEventArgs<TValue>(collection, action, default(TValue), cookie);
      funcSetValue = value => retval.myValue = value;
      retval.myIsAcknowledging = true;
      return retval;
    }
  }

  [DebuggerStepThrough]
  public class BeforeAddRemoveIndexEventArgs<TValue> : BeforeAddRemoveEventArgs<TValue>
  {
    private int myIndex;

    public BeforeAddRemoveIndexEventArgs(ICollectionEvents<TValue> collection, AddRemove action, TValue value,
      int index, object cookie)
      : base(collection, action, value, cookie)
    {
      myIndex = index;
    }

    public int Index
    {
      get { return myIndex; }
    }

    public static BeforeAddRemoveIndexEventArgs<TValue> CreateAcknowledgementArgs(
      ICollectionEvents<TValue> collection, AddRemove action, object cookie, out Action<TValue, int> funcSetValueAndIndex)
    {
      // Same deferred-fill pattern as the other acknowledgement factories: the value and index
      // stay at default(TValue) and 0 until the returned setter runs.
      var retval = new BeforeAddRemoveIndexEventArgs<TValue>(collection, action, default(TValue), 0, cookie);
      funcSetValueAndIndex = (value, index) =>
        {
          retval.myValue = value;
          retval.myIndex = index;
        };
      retval.myIsAcknowledging = true;
      return retval;
    }
  }

  [DebuggerStepThrough]
  public class PropertyChangedEventArgs<TValue> : EventArgs
  {
    private readonly object myCookie;
    /// <summary>
    /// The HasOld and HasNew flags separate "no value" from a real default(TValue). For example,
    /// CreateNew with a null new value gives HasNew true and HasOld false, so null is still a
    /// legitimate new value.
    /// </summary>
    private readonly bool myHasNew;
    private readonly bool myHasOld;
    private readonly TValue myNew;
    private readonly TValue myOld;
    private readonly Property<TValue> myProperty;

    /// <summary>
    /// Protected, so outside code builds these args through the CreateBoth, CreateNew and CreateOld
    /// factories, which set the flags consistently.
    /// </summary>
    protected PropertyChangedEventArgs([NotNull] Property<TValue> property, TValue old, bool hasold, TValue @new,
      bool hasnew, [CanBeNull] object cookie)
    {
      if (property == null)
        throw new ArgumentNullException("property");

      myProperty = property;
      myOld = old;
      myHasOld = hasold;
      myNew = @new;
      myHasNew = hasnew;
      myCookie = cookie;
    }

    [CanBeNull]
    public object Cookie
    {
      get { return myCookie; }
    }

    public bool HasNew
    {
      get { return myHasNew; }
    }

    public bool HasOld
    {
      get { return myHasOld; }
    }

    public bool IsAcknowledging
    {
      // True whenever either side is absent. Args from CreateNew or CreateOld count as
      // acknowledging; those from CreateBoth do not.
      get { return !HasNew || !HasOld; }
    }

    public TValue New
    {
      get
      {
        // The guard makes a handler that reads New on args from CreateOld get an exception instead
        // of a silent default(TValue).
        if (!HasNew)
          throw new InvalidOperationException("There is no new value for the property.".FormatEx());
        return myNew;
      }
    }

    public TValue Old
    {
      get
      {
        if (!HasOld)
          throw new InvalidOperationException("There was no previous value of the property.".FormatEx());
        return myOld;
      }
    }

    [NotNull]
    public Property<TValue> Property
    {
      get { return myProperty; }
    }

    public static PropertyChangedEventArgs<TValue> CreateBoth([NotNull] Property<TValue> property, TValue old, TValue @new,
      object cookie)
    {
      return new PropertyChangedEventArgs<TValue>(property, old, true, @new, true, cookie);
    }

    public static PropertyChangedEventArgs<TValue> CreateNew([NotNull] Property<TValue> property, TValue @new,
      object cookie)
    {
      return new PropertyChangedEventArgs<TValue>(property, default(TValue), false, @new, true, cookie);
    }

    public static PropertyChangedEventArgs<TValue> CreateOld([NotNull] Property<TValue> property, TValue old,
      object cookie)
    {
      return new PropertyChangedEventArgs<TValue>(property, old, true, default(TValue), false, cookie);
    }
  }

  [DebuggerStepThrough]
  public class BeforePropertyChangedEventArgs<TValue> : PropertyChangedEventArgs<TValue>
  {
    private bool myCancel;

    public BeforePropertyChangedEventArgs([NotNull] Property<TValue> property, TValue old, bool hasold, TValue @new, bool hasnew,
      [CanBeNull] object cookie)
      : base(property, old, hasold, @new, hasnew, cookie)
    {
    }

    public bool Cancel
    {
      get { return myCancel; }
      set
      {
        // Same one-way rule as the collection variant: repeating the current value returns at
        // once.
        if (myCancel == value)
          return;

        if (myCancel) // uncancel attempt
        {
          var exc = new InvalidOperationException("Trying to uncancel a canceled change.");
          // The uncancel attempt is logged but not thrown, so Cancel stays true and the handler
          // that made the attempt keeps running.
          Logger.LogException(exc);
          return;
        }

        myCancel = value;
      }
    }

    public static BeforePropertyChangedEventArgs<TValue> CreateBoth([NotNull] Property<TValue> property, TValue old, TValue @new, [CanBeNull] object cookie)
    {
      return new BeforePropertyChangedEventArgs<TValue>(property, old, true, @new, true, cookie);
    }

    public static BeforePropertyChangedEventArgs<TValue> CreateNew([NotNull] Property<TValue> property, TValue @new, [CanBeNull] object cookie)
    {
      return new BeforePropertyChangedEventArgs<TValue>(property, default(TValue), false, @new, true, cookie);
    }

    public static BeforePropertyChangedEventArgs<TValue> CreateOld([NotNull] Property<TValue> property, TValue old, [CanBeNull] object cookie)
    {
      return new BeforePropertyChangedEventArgs<TValue>(property, old, true, default(TValue), false, cookie);
    }
  }

  [DebuggerStepThrough]
  public class CancelEventArgs<TValue> : EventArgs<TValue>
  {
    private bool myCancel;

    public CancelEventArgs(TValue value)
      : base(value)
    {
    }

    public bool Cancel
    {
      get { return myCancel; }
      set
      {
        // Equal values exit early, so only the false-to-true transition reaches the assignment
        // below.
        if (value == myCancel)
          return;

        if (myCancel) // uncancel attempt
        {
          var exc = new InvalidOperationException("Trying to uncancel a canceled change.");
          Logger.LogException(exc);
          return;
        }

        myCancel = value;
      }
    }
  }
}
