using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Windows.Markup;
using JetBrains.Annotations;
using JetBrains.DataFlow.Infra;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Provides events and support for an IList with unique items.
  /// When an instance of type which implements the IList interface and
  /// whose items must be unique contains information about the list
  /// items' adding and removing, the ListEvents class can be applied to
  /// wrap it and provide all the support implied by the above interfaces.
  /// </summary>
  [Serializable, DebuggerStepThrough]
  public class ListEvents<TValue> : CollectionEvents<TValue>, IListEvents<TValue>, IAddChild
  {
    private readonly SignalWithDelegates<AddRemoveIndexEventArgs<TValue>> mySignalAddRemove;
    private readonly SignalWithDelegates<BeforeAddRemoveIndexEventArgs<TValue>> mySignalBeforeAddRemove;

    [NotNull] private readonly IList<TValue> myStorage;
    private static readonly string ValueNameListStorage = "ListStorage";

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class
    /// by an existing instance of <see cref="IList{TValue}"/>.
    /// </summary>
    /// <param name="lifetime">A lifetime in which it's possible to operate.</param>
    /// <param name="id">An identifier of a property.</param>
    /// <param name="storage">A storage for collection items.</param>
    /// <param name="bUniqueItems">Whether collection items are unique.</param>
    /// <param name="logger">A logger.</param>
    public ListEvents(
      [NotNull] Lifetime lifetime,
      [NotNull] PropertyId<TValue> id,
      [NotNull] IList<TValue> storage,
      bool bUniqueItems,
      ILogger logger = null)
      : base(lifetime, id, storage, bUniqueItems, logger)
    {
      if (storage == null) { throw new ArgumentNullException("storage"); }

      myStorage = storage;

      // The before-signal gets a logger that rethrows where it can, so a handler failure while
      // vetoing reaches the caller instead of being swallowed like after-event failures.
      mySignalBeforeAddRemove = new SignalWithDelegates<BeforeAddRemoveIndexEventArgs<TValue>>(
        myLifetime, "BeforeAddRemove", new ThrowWhatYouCanLogger(myLogger));
      // A new before-subscriber is replayed every current item as an Add; if it cancels any of
      // them, its Advise is refused.
      mySignalBeforeAddRemove.BeforeAdviseHandler = OnAcknowledgeSinkBeforeAddRemove;

      mySignalAddRemove = new SignalWithDelegates<AddRemoveIndexEventArgs<TValue>>(
        myLifetime, "AddRemove", myLogger);
      // A new after-subscriber is replayed the current items as Adds in index order, and an
      // unsubscriber is replayed them as Removes in reverse order, so each sink sees a consistent
      // add/remove history.
      mySignalAddRemove.AfterAdviseHandler = OnAcknowledgeSinkAddRemove_Add;
      mySignalAddRemove.AfterUnadviseHandler = OnAcknowledgeSinkAddRemove_Remove;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class
    /// by an existing instance of <see cref="IList{TValue}"/>.
    /// </summary>
    /// <param name="id">An identifier of a property.</param>
    /// <param name="storage">A storage for collection items.</param>
    /// <param name="bUniqueItems">Whether collection items are unique.</param>
    public ListEvents(
      [NotNull] PropertyId<TValue> id,
      [NotNull] IList<TValue> storage,
      bool bUniqueItems)
      : this(EternalLifetime.Instance, id, storage, bUniqueItems)
    {
      // no further actions
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class
    /// by an existing instance of <see cref="IList{TValue}"/>.
    /// </summary>
    /// <param name="id">An identifier of a property.</param>
    /// <param name="storage">A storage for collection items.</param>
    /// <param name="bUniqueItems">Whether collection items are unique.</param>
    public ListEvents(
      [NotNull] string id,
      [NotNull] IList<TValue> storage,
      bool bUniqueItems)
      : this(EternalLifetime.Instance, new PropertyId<TValue>(id), storage, bUniqueItems)
    {
      // no further actions
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class
    /// by an existing instance of <see cref="IList{TValue}"/>.
    /// </summary>
    /// <param name="lifetime">A lifetime in which it's possible to operate.</param>
    /// <param name="id">An identifier of a property.</param>
    /// <param name="storage">A storage for collection items.</param>
    /// <param name="bUniqueItems">Whether collection items are unique.</param>
    public ListEvents(
      Lifetime lifetime,
      [NotNull] string id,
      [NotNull] IList<TValue> storage,
      bool bUniqueItems)
      : this(lifetime, new PropertyId<TValue>(id), storage, bUniqueItems)
    {
      // no further actions
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class.
    /// Creates an internal storage and assumes the collection being unique.
    /// </summary>
    /// <param name="id">An identifier of a property.</param>
    public ListEvents([NotNull] string id) : this(EternalLifetime.Instance, new PropertyId<TValue>(id), new List<TValue>(), true)
    {
      // no further actions
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class.
    /// Creates an internal storage and assumes the collection being unique.
    /// </summary>
    /// <param name="id">An identifier of a property.</param>
    public ListEvents([NotNull] Lifetime lifetime, [NotNull] string id)
      : this(lifetime, new PropertyId<TValue>(id), new List<TValue>(), true)
    {
      // no further actions
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class.
    /// Creates an internal storage.
    /// </summary>
    /// <param name="id">An identifier of a property.</param>
    public ListEvents([NotNull] string id, bool bUniqueItems)
      : this(EternalLifetime.Instance, new PropertyId<TValue>(id), new List<TValue>(), bUniqueItems)
    {
      // no further actions
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class.
    /// Creates an internal storage.
    /// </summary>
    /// <param name="id">An identifier of a property.</param>
    public ListEvents([NotNull] PropertyId<TValue> id, bool bUniqueItems)
      : this(EternalLifetime.Instance, id, new List<TValue>(), bUniqueItems)
    {
      // no further actions
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class.
    /// Creates an internal storage.
    /// </summary>
    /// <param name="id">An identifier of a property.</param>
    public ListEvents([NotNull] Lifetime lifetime, [NotNull] string id, bool bUniqueItems)
      : this(lifetime, new PropertyId<TValue>(id), new List<TValue>(), bUniqueItems)
    {
      // no further actions
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="ListEvents{TValue}"/> class,
    /// using serialized property.
    /// </summary>
    /// <param name="info">A serialization info.</param>
    /// <param name="context">A streaming context.</param>
    protected ListEvents(SerializationInfo info, StreamingContext context)
      : this(
        info.GetValue<PropertyId<TValue>>(ValueNameId),
        info.GetValue<IList<TValue>>(ValueNameListStorage),
        info.GetBoolean(ValueNameIsUniqueItems))
    {
      // no further actions
    }

    // Core operations.

    protected void FireAddRemove(AddRemove action, TValue value, int index, object cookie)
    {
      // Index-aware subscribers are notified first, then the base collection's index-less
      // AddRemove runs; a failing indexed handler is logged and does not stop the base
      // notification.
      var args = new AddRemoveIndexEventArgs<TValue>(this, action, value, index, cookie);
      try
      {
        mySignalAddRemove.Fire(args, cookie);
      }
      catch (Exception ex)
      {
        myLogger.LogForeignException(ex);
      }

      FireAddRemove(action, value, cookie);
    }

    /// <summary>
    /// Returns true when the change must be cancelled: either the base collection's before-handlers
    /// or an index-aware handler vetoed it.
    /// </summary>
    protected bool FireBeforeAddRemove(AddRemove action, TValue value, int index, object cookie)
    {
      var args = new BeforeAddRemoveIndexEventArgs<TValue>(this, action, value, index, cookie);
      mySignalBeforeAddRemove.Fire(args, cookie);

      // Both before-signals have already fired by now, so every vetoing handler was consulted even
      // when an earlier one already cancelled.
      return this.FireBeforeAddRemove(action, value, cookie) || args.Cancel;
    }

    /// <summary>
    /// Inserts at index, where index equal to Count appends; for an empty list only 0 is valid.
    /// Returns false when the item is a suppressed duplicate or a handler vetoed the add.
    /// </summary>
    protected virtual bool InternalAdd(TValue value, int index, object cookie)
    {
      if (!IsNullValuesAllowed)
      {
        if (Equals(value, default(TValue))) throw new ArgumentNullException("value");
      }

      // index (Count) starts zero (first insertion into an empty collection).
      if (index < 0) throw new ArgumentOutOfRangeException(
        "index", index, "The index must be nonnegative.");
      if (index > Count) throw new ArgumentOutOfRangeException(
        "index", index, "The index must not fall beyond the end of the list.");

      // Check if item is unique.
      if (IsUniqueItems && Contains(value))
      {
        // With item errors suppressed, a duplicate in a unique list is silently rejected rather
        // than thrown.
        if (SuppressItemErrors)
        {
          return false;
        }

        throw new ArgumentException(string.Format(
          "Could not add an item “{0}” to the list because the item is already present in the list.",
          value));
      }

      // The veto runs before the storage is touched, so a cancelled add leaves the list and all
      // after-events unchanged.
      if (FireBeforeAddRemove(JetBrains.DataFlow.AddRemove.Add, value, index, cookie))
      {
        return false;
      }

      // Write to storage.
      myLock.Enter();

      try
      {
        // The lock covers only the storage write; events fire after it is released, so handlers
        // can read or modify the list.
        myStorage.Insert(index, value);
      }
      finally
      {
        myLock.Exit();
      }

      // After-events report the index the item now occupies.
      FireAddRemove(JetBrains.DataFlow.AddRemove.Add, value, index, cookie);
      FirePropertyChanged("Count");
      FireCollectionChanged(value, index, JetBrains.DataFlow.AddRemove.Add);

      return true;
    }

    /// <summary>
    /// Valid indices are 0 to Count-1; an empty list rejects every index. Returns false when a
    /// handler vetoed the removal.
    /// </summary>
    protected virtual bool InternalRemove(int index, object cookie)
    {
      if (index < 0) throw new ArgumentOutOfRangeException(
        "index", index, "The index must be nonnegative.");
      if (index >= Count) throw new ArgumentOutOfRangeException(
        "index", index, "The index must not fall beyond the end of the list.");

      // The item is read before removal so handlers and after-events receive the value that was at
      // index.
      var item = this[index];
      if (FireBeforeAddRemove(JetBrains.DataFlow.AddRemove.Remove, item, index, cookie))
      {
        return false;
      }

      // Write to storage.
      myLock.Enter();
      try
      {
        myStorage.RemoveAt(index);
      }
      finally
      {
        myLock.Exit();
      }

      FireAddRemove(JetBrains.DataFlow.AddRemove.Remove, item, index, cookie);
      FirePropertyChanged("Count");
      FireCollectionChanged(item, index, JetBrains.DataFlow.AddRemove.Remove);

      return true;
    }

    private void OnAcknowledgeSinkAddRemove_Add(Action<AddRemoveIndexEventArgs<TValue>> handler)
    {
      // Acknowledge sink AddRemove.

      Action<TValue, int> itemSetter;

      // One args instance is reused for every replayed item; itemSetter rewrites its value and
      // index before each call.
      var args = AddRemoveIndexEventArgs<TValue>.CreateAcknowledgementArgs(
        this, JetBrains.DataFlow.AddRemove.Add, null, out itemSetter);

      for (var index = 0; index < Count; ++index)
      {
        try
        {
          var item = this[index];

          // A throwing handler is logged and the replay moves on, so one bad item does not hide
          // the rest from the subscriber.
          itemSetter(item, index);

          handler(args);
        }
        catch (Exception ex)
        {
          myLogger.LogForeignException(ex);

          continue;
        }
      }
    }

    private void OnAcknowledgeSinkAddRemove_Remove(Action<AddRemoveIndexEventArgs<TValue>> handler)
    {
      // Acknowledge sink AddRemove.

      Action<TValue, int> itemSetter;

      var args = AddRemoveIndexEventArgs<TValue>.CreateAcknowledgementArgs(
        this, JetBrains.DataFlow.AddRemove.Remove, null, out itemSetter);

      // Replay in reverse so the reported indices stay valid as if each item were removed from the
      // end: in a list of 3, items go out at 2, 1, 0.
      for (var index = Count - 1; index >= 0; --index)
      {
        try
        {
          var item = this[index];

          itemSetter(item, index);

          handler(args);
        }
        catch (Exception ex)
        {
          myLogger.LogForeignException(ex);

          continue;
        }
      }
    }

    /// <summary>
    /// Unlike the after-replay, exceptions here are not caught, and the first cancel stops the
    /// replay and refuses the subscription.
    /// </summary>
    private bool OnAcknowledgeSinkBeforeAddRemove(Action<BeforeAddRemoveIndexEventArgs<TValue>> handler)
    {
      // Acknowledge sink BeforeAddRemove AddRemove.

      Action<TValue, int> itemSetter;

      var args = BeforeAddRemoveIndexEventArgs<TValue>.CreateAcknowledgementArgs(
        this, JetBrains.DataFlow.AddRemove.Add, null, out itemSetter);

      for (var index = 0; index < Count; ++index)
      {
        var item = this[index];

        itemSetter(item, index);

        handler(args);

        if (args.Cancel)
        {
          // The Advise for this sink has been cancelled.
          return false;
        }
      }

      return true;
    }

    // ISerializable routines.

    protected override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);

      // The storage is saved under its own name so the deserialization constructor can rebuild the
      // list from it.
      info.AddValue(ValueNameListStorage, myStorage);

      // Attention! The information about a handler of the SignalWithDelegate AddRemoveIndex sink
      // is not stored here because it can't be guaranteed that the hadler will be serializable.
      // Thus this SignalWithDelegates instance will be wiped out during deserialization and new
      // one will be created instead of it.
      // Additionally, it's expected that all items in the list are serializable.
    }

    // From CollectionEvents.

    protected override bool InternalAdd(TValue value, object cookie)
    {
      // Unindexed adds always append at the end.
      return this.InternalAdd(value, Count, cookie);
    }

    protected override bool InternalRemove(TValue value, object cookie)
    {
      if (!IsNullValuesAllowed)
      {
        if (Equals(value, default(TValue))) throw new ArgumentNullException("value");
      }

      // wasPresented records whether any equal item existed; wasError records whether any matching
      // removal was vetoed or threw.
      var wasPresented = false;
      var wasError = false;
      myLock.Enter();
      try
      {
        // Search backwards in order to avoid painful item wiping.
        for (var idx = this.Count - 1; idx >= 0; --idx)
        {
          try
          {
            if (Equals(myStorage[idx], value))
            {
              wasPresented = true;

              wasError |= !this.InternalRemove(idx, cookie);
            }
          }
          catch (Exception ex)
          {
            wasError = true;

            myLogger.LogForeignException(ex);

            continue;
          }
        }
      }
      finally
      {
        myLock.Exit();
      }

      if (!wasPresented)
      {
        if (SuppressItemErrors)
        {
          return false;
        }

        throw new ArgumentException(string.Format(
          "Failed to remove the item “{0}” because it were not present in the list.", value));
      }

      // A removal is reported as successful as long as the item was present, even if some copies
      // stayed, when item errors are suppressed.
      if (wasError && !SuppressItemErrors)
      {
        throw new InvalidOperationException(string.Format(
          "Failed to remove an item “{0}” from the collection due to an unknown reason.",
          value));
      }

      return true;
    }

    // Implementation of IAddChild.
    void IAddChild.AddChild(object value)
    {
      Add((TValue) value);
    }

    void IAddChild.AddText(string text)
    {
      // Text content is accepted only when the list holds strings; any other element type rejects
      // it.
      if (typeof(TValue) == TypeOf.String)
      {
        this.Add((TValue) (object)text);
      }
      else
      {
        throw new InvalidOperationException(String.Format("Text elements not supported."));
      }
    }

    // Implementation of IList.

    object IList.this[int index]
    {
      get { return this[index]; }
      set { this[index] = (TValue) value; }
    }

    int IList.Add(object value)
    {
      Add((TValue) value);
      // Returns the count after the add, which is the added item's index plus one.
      return Count;
    }

    bool IList.Contains(object value)
    {
      return Contains((TValue) value);
    }

    int IList.IndexOf(object value)
    {
      return IndexOf((TValue) value);
    }

    void IList.Insert(int index, object value)
    {
      Insert(index, (TValue) value);
    }

    void IList.Remove(object value)
    {
      Remove((TValue) value);
    }

    /// <summary>
    /// Items can always be added or removed, so the list is never fixed-size.
    /// </summary>
    bool IList.IsFixedSize { get { return false; } }

    /// <summary>
    /// Gets or sets an element, present at the given position.
    /// If the value is different from the element, present at the position,
    /// the old one will be replaced by the new one.
    /// </summary>
    /// <param name="index">An position at which an element is located.</param>
    /// <returns>Returns an element, located in the given position.</returns>
    public TValue this[int index]
    {
      get
      {
        myLock.Enter();
        try
        {
          return myStorage[index];
        }
        finally
        {
          myLock.Exit();
        }
      }

      set
      {
        // No event firing in order to avoid unnecessary events providing
        // (nobody unable to track of value being set to previous value).
        myLock.Enter();
        try
        {
          // Setting an equal value is a no-op: no events fire and no handlers are asked.
          var item = myStorage[index];
          if (Equals(value, item))
          {
            // Elements are equal - no changes expected.
            return;
          }

          // Elements are differ.

          if (IsUniqueItems && Contains(value))
          {
            if (SuppressItemErrors)
            {
              return;
            }

            throw new ArgumentException(string.Format(
              "Could not add an item “{0}” to the list because the item is already present in the list.",
              value));
          }

          if (InternalRemove(index, null))
          {
            InternalAdd(value, index, null);
          }
        }
        finally
        {
          myLock.Exit();
        }
      }
    }

    /// <summary>
    /// Finds a given item in the collection.
    /// </summary>
    /// <param name="item">An item to be found.</param>
    /// <returns>Returns -1 if an item hasn't been found. Otherwise - the index of the given item.</returns>
    public int IndexOf(TValue item)
    {
      myLock.Enter();
      try
      {
        return myStorage.IndexOf(item);
      }
      finally
      {
        myLock.Exit();
      }
    }

    /// <summary>
    /// Inserts a new item to the given position.
    /// </summary>
    /// <param name="index">The position to store the item.</param>
    /// <param name="item">The item to be inserted.</param>
    public void Insert(int index, TValue item)
    {
      InternalAdd(item, index, null);
    }

    /// <summary>
    /// Create a flexible way to add and remove the item from the collection.
    /// </summary>
    /// <param name="action">An add/remove action to perform.</param>
    /// <param name="item">An item to be added or removed.</param>
    /// <param name="index">An index in collection to place the item or remove the item from.</param>
    /// <param name="cookie">An opaque object to be translated through all handlers for this action.</param>
    /// <exception>Throws an exception in case of any error.</exception>
    /// <returns>Whether operation were successful.</returns>
    public bool Modify(AddRemove action, TValue item, int index, object cookie)
    {
      switch (action)
      {
        case JetBrains.DataFlow.AddRemove.Add:
          // Add and Remove share the range checks, veto handling and events of the internal
          // methods; any other action throws.
          return this.InternalAdd(item, index, cookie);
        case JetBrains.DataFlow.AddRemove.Remove:
          return this.InternalRemove(index, cookie);
        default:
          throw new ArgumentOutOfRangeException(
            "action", action, "An unexpected action encountered.");
      }
    }

    /// <summary>
    /// Create a flexible way to add and remove the item from the collection.
    /// </summary>
    /// <param name="action">An add/remove action to perform.</param>
    /// <param name="funcGetItemIfAdding">The function to obtain the item if the item would be added.</param>
    /// <param name="index">An index in collection to place the item or remove the item from.</param>
    /// <param name="cookie">An opaque object to be translated through all handlers for this action.</param>
    /// <exception>Throws an exception in case of any error.</exception>
    /// <returns>Whether operation were successful.</returns>
    public bool Modify(AddRemove action, Func<TValue> funcGetItemIfAdding, int index, [CanBeNull] object cookie)
    {
      switch (action)
      {
        case JetBrains.DataFlow.AddRemove.Add:
          // The item factory is called only for adds, so a remove never builds an item.
          return this.InternalAdd(funcGetItemIfAdding(), index, cookie);
        case JetBrains.DataFlow.AddRemove.Remove:
          return this.InternalRemove(index, cookie);
        default:
          throw new ArgumentOutOfRangeException(
            "action", action, "An unexpected action encountered.");
      }
    }

    /// <summary>
    /// Removes an element at the given position.
    /// </summary>
    /// <param name="index">The position of an element to be removed.</param>
    public void RemoveAt(int index)
    {
      InternalRemove(index, null);
    }

    public ISignal<AddRemoveIndexEventArgs<TValue>> AddRemove { get { return mySignalAddRemove; } }

    public ISignal<BeforeAddRemoveIndexEventArgs<TValue>> BeforeAddRemove
    {
      get { return mySignalBeforeAddRemove; }
    }
  }
}
