/*
 * Wraps a caller-supplied ICollection as an observable collection. Every add or remove goes
 * through InternalAdd or InternalRemove. These validate the item, let BeforeAddRemove subscribers
 * veto the change, update the storage under myLock, and then raise the AddRemove signal,
 * PropertyChanged for Count and CollectionChanged. Each storage read is wrapped in its own myLock
 * region, and notifications are raised only after the lock is released. A new subscriber to either
 * signal is first replayed the current contents as Add events, and an AddRemove subscriber is
 * replayed them as Remove events when it unsubscribes.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.Diagnostics;
using System.Runtime.Serialization;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.DataFlow.Infra;
using JetBrains.Extension;
using JetBrains.Threading;
using JetBrains.Util;
using JetBrains.Util.Concurrency;
using JetBrains.Util.DataStructures;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Implements an observable collection.
  /// </summary>
  [Serializable]
  [DebuggerStepThrough]
  public class CollectionEvents<TValue> : ICollectionEvents<TValue>, ICollection, INotifyPropertyChanged, INotifyCollectionChanged, IViewable<TValue>, ISerializable
  {
    /// <summary>
    /// Taken around single storage calls only. A whole add or remove is not one lock region: the
    /// duplicate check, the storage change and the notifications each run separately.
    /// </summary>
    protected SpinWaitLock myLock;
    [NotNull] private readonly PropertyId<TValue> myId;
    /// <summary>
    /// True only when TValue is a value type, as set in the constructor. Reference-type items are
    /// therefore checked against null on add and remove.
    /// </summary>
    private readonly bool myIsNullValuesAllowed;
    private readonly bool myIsUniqueItems;
    private readonly SignalWithDelegates<AddRemoveEventArgs<TValue>> mySignalAddRemove;
    private readonly SignalWithDelegates<BeforeAddRemoveEventArgs<TValue>> mySignalBeforeAddRemove;
    [NotNull] private readonly ICollection<TValue> myStorage;
    protected ILogger myLogger;
    /// <summary>
    /// Bounds both signals created in the constructor.
    /// </summary>
    public readonly Lifetime myLifetime;
    
  #region Overriden Public Methods

    public override string ToString()
    {
      // Joins the id's string conversion and the count in parentheses. For example, an id
      // converting to Items with three elements gives Items(3).
      return (string)Id + "(" + Count + ")";
    }

  #endregion

  #region Events & Signals

    public event NotifyCollectionChangedEventHandler CollectionChanged;
    public event PropertyChangedEventHandler PropertyChanged;

  #region ISignal<AddRemoveEventArgs>

    public ISignal<AddRemoveEventArgs<TValue>> AddRemove
    {
      [DebuggerStepThrough]
      get { return mySignalAddRemove; }
    }

  #endregion
  #region ISignal<BeforeAddRemoveEventArgs>

    public ISignal<BeforeAddRemoveEventArgs<TValue>> BeforeAddRemove
    {
      [DebuggerStepThrough]
      get { return mySignalBeforeAddRemove; }
    }

  #endregion

  #endregion

  #region ICollectionEventsEx<TValue>

    public bool IsNullValuesAllowed
    {
      [DebuggerStepThrough]
      get { return myIsNullValuesAllowed; }
    }

    public bool IsUniqueItems
    {
      [DebuggerStepThrough]
      get { return myIsUniqueItems; }
    }

    public bool SuppressItemErrors { get; set; }

  #endregion

  #region ICollectionEvents<TValue>

    public int Count
    {
      get
      {
        myLock.Enter();
        try
        {
          return myStorage.Count;
        }
        finally
        {
          myLock.Exit();
        }
      }
    }

    /// <summary>
    /// Routes to InternalAdd or InternalRemove, so the result is true only when the storage was
    /// changed. Any other action value throws.
    /// </summary>
    public bool Modify(AddRemove action, TValue item, object cookie)
    {
      switch (action)
      {
        case JetBrains.DataFlow.AddRemove.Add:
          return InternalAdd(item, cookie);
        case JetBrains.DataFlow.AddRemove.Remove:
          return InternalRemove(item, cookie);
        default:
          throw new ArgumentOutOfRangeException("action", action, "An unexpected action encountered.");
      }
    }

    public bool IsReadOnly
    {
      get
      {
        myLock.Enter();
        try
        {
          return myStorage.IsReadOnly;
        }
        finally
        {
          myLock.Exit();
        }
      }
    }

    [NotNull]
    public PropertyId<TValue> Id
    {
      [DebuggerStepThrough]
      get { return myId; }
    }

  #endregion

  #region ICollection<TValue>

    public void Add([NotNull] TValue item)
    {
      InternalAdd(item, null);
    }

    /// <summary>
    /// Snapshots the items under the lock, then removes them one at a time through Remove outside
    /// it. Each removal can be vetoed on its own and raises its own notifications.
    /// </summary>
    public void Clear()
    {
      myLock.Enter();
      List<TValue> a;
      try
      {
        a = new List<TValue>(myStorage);
      }
      finally
      {
        myLock.Exit();
      }

      foreach (TValue b in a)
        Remove(b);
    }

    public bool Contains(TValue item)
    {
      myLock.Enter();
      try
      {
        return myStorage.Contains(item);
      }
      finally
      {
        myLock.Exit();
      }
    }

    public void CopyTo(TValue[] array, int arrayIndex)
    {
      myLock.Enter();
      try
      {
        myStorage.CopyTo(array, arrayIndex);
      }
      finally
      {
        myLock.Exit();
      }
    }

    public IEnumerator<TValue> GetEnumerator()
    {
      myLock.Enter();
      try
      {
        return myStorage.GetEnumerator();
      }
      finally
      {
        myLock.Exit();
      }
    }

    public bool Remove([NotNull] TValue item)
    {
      return InternalRemove(item, null);
    }

  #endregion

  #region ICollectionEventsEx<TValue>

    public void AddRange(IEnumerable<TValue> items)
    {
      if (items == null)
        throw new ArgumentNullException("items");

      // Rejects the collection itself as the source, since adding to it would change the storage
      // being enumerated.
      if (ReferenceEquals(items, this))
        throw new InvalidOperationException("Cannot be self-populated.");

      // Items are added one by one with a null cookie. A failure on one item, such as a duplicate
      // or a null, is logged and the remaining items are still added.
      foreach (TValue item in items)
      {
        try
        {
          InternalAdd(item, null);
        }
        catch (Exception e)
        {
          myLogger.LogForeignException(e);
        }
      }
    }

    public bool Add(TValue value, object cookie)
    {
      return InternalAdd(value, cookie);
    }

    public bool Remove(TValue value, object cookie)
    {
      return InternalRemove(value, cookie);
    }

  #endregion

  #region ICollection

    void ICollection.CopyTo(Array array, int index)
    {
      if (index < 0)
        throw new ArgumentOutOfRangeException("index", index, "The index must be nonnegative.");

      // Example: with Count 5 and index 2, the temporary array has length 5 and is copied to the
      // target starting at index 2.
      TValue[] items = new TValue[Count];
      CopyTo(items, 0);
      items.CopyTo(array, index);
    }

    bool ICollection.IsSynchronized
    {
      [DebuggerStepThrough]
      get { return true; }
    }

    object ICollection.SyncRoot
    {
      [DebuggerStepThrough]
      get { return this; }
    }

  #endregion

  #region IEnumerable

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

  #endregion

  #region ISerializable

    /// <summary>
    /// Forwards to the virtual GetObjectData so subclasses can append their own entries.
    /// </summary>
    void ISerializable.GetObjectData(SerializationInfo info, StreamingContext context)
    {
      GetObjectData(info, context);
    }

    /// <summary>
    /// Keys under which GetObjectData writes the id, uniqueness flag and storage and the
    /// serialization constructor reads them back. Both places must use the same names.
    /// </summary>
    protected static readonly string ValueNameId = "ID";
    protected static readonly string ValueNameIsUniqueItems = "IsUniqueItems";
    private static readonly string ValueNameStorage = "Storage";

  #endregion

    public void View(Lifetime lifetime, Action<Lifetime, TValue> viewer)
    {
      this.ForEachItem(lifetime, viewer);
    }

    public CollectionEvents([NotNull] Lifetime lifetime, [NotNull] PropertyId<TValue> id, [NotNull] ICollection<TValue> storage, bool bUniqueItems, ILogger logger = null)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (id == null) throw new ArgumentNullException("id");
      if (storage == null) throw new ArgumentNullException("storage");

      myId = id;
      myStorage = storage;
      myIsUniqueItems = bUniqueItems;
      // A null logger falls back to the shared Logger.Interface.
      myLogger = logger ?? Logger.Interface;
      // Value types skip the default-value check entirely, so for int items a 0 is accepted, while
      // for reference types null is rejected.
      myIsNullValuesAllowed = typeof (TValue).IsValueType;
      myLifetime = lifetime;
      mySignalBeforeAddRemove = new SignalWithDelegates<BeforeAddRemoveEventArgs<TValue>>(myLifetime, "BeforeAddRemove", new ThrowWhatYouCanLogger(myLogger));
      // A new BeforeAddRemove subscriber is first shown the existing items through
      // OnAcknowledgeSinkBeforeAddRemove, and its result is handed back to the signal.
      mySignalBeforeAddRemove.BeforeAdviseHandler = OnAcknowledgeSinkBeforeAddRemove;
      mySignalAddRemove = new SignalWithDelegates<AddRemoveEventArgs<TValue>>(myLifetime, "AddRemove", myLogger);
      // An AddRemove subscriber is replayed every current item as Add right after subscribing and
      // as Remove right after unsubscribing.
      mySignalAddRemove.AfterAdviseHandler = handler => { OnAcknowledgeSinkAddRemove(handler, JetBrains.DataFlow.AddRemove.Add); };
      mySignalAddRemove.AfterUnadviseHandler = handler => { OnAcknowledgeSinkAddRemove(handler, JetBrains.DataFlow.AddRemove.Remove); };
    }

    [Obsolete("Use overload with lifetime.")]
    public CollectionEvents([NotNull] string id, [NotNull] ICollection<TValue> storage, bool bUniqueItems)
      : this(EternalLifetime.Instance, new PropertyId<TValue>(id), storage, bUniqueItems)
    { }

    public CollectionEvents([NotNull] Lifetime lifetime, [NotNull] string id, [NotNull] ICollection<TValue> storage, bool bUniqueItems)
      : this(lifetime, new PropertyId<TValue>(id), storage, bUniqueItems)
    { }

    [Obsolete("Use overload with lifetime.")]
    public CollectionEvents([NotNull] string id)
      : this(EternalLifetime.Instance, new PropertyId<TValue>(id), new List<TValue>(), true)
    { }

    public CollectionEvents([NotNull] Lifetime lifetime, [NotNull] string id)
      : this(lifetime, new PropertyId<TValue>(id), new List<TValue>(), true)
    { }

    /// <summary>
    /// Restores with the eternal lifetime and the default logger. Only the id, storage and
    /// uniqueness flag come from the stream.
    /// </summary>
    protected CollectionEvents(SerializationInfo info, StreamingContext context)
      : this(EternalLifetime.Instance, info.GetValue<PropertyId<TValue>>(ValueNameId), info.GetValue<ICollection<TValue>>(ValueNameStorage), info.GetBoolean(ValueNameIsUniqueItems))
    { }

    internal static void ThrowReadonlyFail(BeforeAddRemoveEventArgs<TValue> args, object tokenExpected)
    {
      var outer = new ReadOnlyException("This collection is locked. It can only be changed by the owner of the token.");
      throw outer;
    }

    internal static void ThrowThreadAffinityFail([NotNull] BeforeAddRemoveEventArgs<TValue> args, [NotNull] Thread threadExpected)
    {
      var outer = new ThreadAccessException(threadExpected);
      throw outer;
    }

    /// <summary>
    /// Handler exceptions are logged and swallowed here, because the storage has already changed
    /// and the add or remove still reports success.
    /// </summary>
    protected void FireAddRemove(AddRemove action, TValue value, object cookie)
    {
      var args = new AddRemoveEventArgs<TValue>(this, action, value, cookie);
      try
      {
        mySignalAddRemove.Fire(args, cookie);
      }
      catch (Exception e)
      {
        myLogger.LogForeignException(e);
      }
    }

    /// <summary>
    /// Returns the Cancel flag left on the shared args after the handlers ran, where true means a
    /// veto. There is no catch here, so whatever Fire lets escape leaves InternalAdd or
    /// InternalRemove before the storage is touched.
    /// </summary>
    protected bool FireBeforeAddRemove(AddRemove action, TValue value, object cookie)
    {
      BeforeAddRemoveEventArgs<TValue> args = new BeforeAddRemoveEventArgs<TValue>(this, action, value, cookie);
      mySignalBeforeAddRemove.Fire(args, cookie);
      return args.Cancel;
    }

    /// <summary>
    /// Maps the AddRemove value to the matching NotifyCollectionChangedAction, and returns early
    /// when nobody subscribed.
    /// </summary>
    protected virtual void FireCollectionChanged(TValue value, AddRemove addremove)
    {
      if (CollectionChanged == null)
      {
        return;
      }

      CollectionChanged(this, new NotifyCollectionChangedEventArgs(addremove == JetBrains.DataFlow.AddRemove.Add
                                                                     ? NotifyCollectionChangedAction.Add
                                                                     : NotifyCollectionChangedAction.Remove, value));
    }

    /// <summary>
    /// Same mapping as the other overload, but also reports the item's position to listeners.
    /// </summary>
    protected virtual void FireCollectionChanged(TValue value, int index, AddRemove addremove)
    {
      if (CollectionChanged == null)
      {
        return;
      }

      CollectionChanged(this, new NotifyCollectionChangedEventArgs(addremove == JetBrains.DataFlow.AddRemove.Add
                                                                     ? NotifyCollectionChangedAction.Add
                                                                     : NotifyCollectionChangedAction.Remove, value,
                                                                   index));
    }

    protected void FirePropertyChanged(string name)
    {
      if (PropertyChanged == null)
      {
        return;
      }

      PropertyChanged(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Writes the id, uniqueness flag and storage under the keys the serialization constructor
    /// reads.
    /// </summary>
    protected virtual void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      info.AddValue(ValueNameId, myId);
      info.AddValue(ValueNameIsUniqueItems, myIsUniqueItems);
      info.AddValue(ValueNameStorage, myStorage);
    }

    /// <summary>
    /// Runs in a fixed order: validate, check for a duplicate, ask BeforeAddRemove for a veto,
    /// store under the lock, then notify. Returns false on a veto or on a duplicate when
    /// SuppressItemErrors is set. A null item throws regardless of SuppressItemErrors.
    /// </summary>
    [UsedImplicitly]
    protected virtual bool InternalAdd(TValue value, object cookie)
    {
      if (!myIsNullValuesAllowed && Equals(value, default(TValue)))
        throw new ArgumentNullException("value");

      // Duplicates are checked only when IsUniqueItems is set, and Contains takes the lock
      // separately from the later Add.
      if (IsUniqueItems && Contains(value))
      {
        if (SuppressItemErrors)
        {
          return false;
        }

        throw new ArgumentException(
          string.Format(
            "Could not add an item “{0}” to the collection because the item is already present in the collection.",
            value), "value");
      }

      if (FireBeforeAddRemove(JetBrains.DataFlow.AddRemove.Add, value, cookie))
        return false;

      myLock.Enter();
      try
      {
        myStorage.Add(value);
      }
      finally
      {
        myLock.Exit();
      }

      // Runs after the lock is released, in this order: AddRemove signal, Count property change,
      // CollectionChanged.
      FireAddRemove(JetBrains.DataFlow.AddRemove.Add, value, cookie);
      FirePropertyChanged("Count");
      FireCollectionChanged(value, JetBrains.DataFlow.AddRemove.Add);
      return true;
    }

    /// <summary>
    /// Mirrors InternalAdd, but here an absent item is the error case. The storage's own Remove
    /// result is checked again after the veto, because the Contains check and the locked removal
    /// are separate lock regions.
    /// </summary>
    [UsedImplicitly]
    protected virtual bool InternalRemove(TValue value, object cookie)
    {
      if (!myIsNullValuesAllowed && Equals(value, default(TValue)))
        throw new ArgumentNullException("value");

      if (!Contains(value))
      {
        if (SuppressItemErrors)
        {
          return false;
        }

        throw new ArgumentException(
          string.Format(
            "Could not remove an item “{0}” from the collection because the item is not present in the collection.",
            value), "value");
      }

      if (FireBeforeAddRemove(JetBrains.DataFlow.AddRemove.Remove, value, cookie))
        return false;

      bool r;
      myLock.Enter();
      try
      {
        r = myStorage.Remove(value);
      }
      finally
      {
        myLock.Exit();
      }

      if (!r)
      {
        if (SuppressItemErrors)
        {
          return false;
        }

        throw new InvalidOperationException(string.Format("Failed to remove an item “{0}” from the collection due to an unknown reason.", value));
      }

      FireAddRemove(JetBrains.DataFlow.AddRemove.Remove, value, cookie);
      FirePropertyChanged("Count");
      FireCollectionChanged(value, JetBrains.DataFlow.AddRemove.Remove);
      return true;
    }

    /// <summary>
    /// Replays the current contents to one handler, reusing a single args object whose value
    /// valueSet swaps for each item. It loops over an array taken before the loop, and logs each
    /// item's failure so later items still reach the handler. An empty collection causes no calls.
    /// </summary>
    private void OnAcknowledgeSinkAddRemove(Action<AddRemoveEventArgs<TValue>> handler, AddRemove addremove)
    {
      if (Count == 0)
        return;

      var args = AddRemoveEventArgs<TValue>.CreateAcknowledgementArgs(this, addremove, null, out var valueSet);
      foreach (TValue value in this.ToArray())
      {
        try
        {
          valueSet(value);
          handler(args);
        }
        catch (Exception e)
        {
          myLogger.LogForeignException(e);
        }
      }
    }

    /// <summary>
    /// Works like the AddRemove replay but always as Add and without catching. It stops at the
    /// first item the handler cancels and returns false. It returns true otherwise, including when
    /// the collection is empty.
    /// </summary>
    private bool OnAcknowledgeSinkBeforeAddRemove(Action<BeforeAddRemoveEventArgs<TValue>> handler)
    {
      if (Count == 0)
        return true;

      var args = BeforeAddRemoveEventArgs<TValue>.CreateAcknowledgementArgs(this, JetBrains.DataFlow.AddRemove.Add, null, out var valueSet);
      foreach (TValue value in this.ToArray())
      {
        valueSet(value);
        handler(args);
        if (args.Cancel)
          return false;
      }
      return true;
    }
  }
}
