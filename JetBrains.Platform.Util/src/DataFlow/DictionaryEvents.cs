/*
 * Specializes the observable collection for key/value pairs stored in an IDictionary. Items are
 * KeyValuePairs, uniqueness is by key, and optional rules reject default keys or values. The same
 * storage object is passed to the base as its ICollection, so base members such as Count and
 * Contains see the same data as the dictionary members here. Every change, including the indexers
 * and the create-if-missing lookup, ends in the overridden InternalAdd or InternalRemove and so
 * passes the inherited veto and notifications.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.Serialization;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.Util;

namespace JetBrains.DataFlow
{
  /// <summary>
  /// Implements an observable dictionary.
  /// </summary>
  [Serializable]
  [DebuggerStepThrough]
  public class DictionaryEvents<TKey, TValue> : CollectionEvents<KeyValuePair<TKey, TValue>>, IDictionaryEvents<TKey, TValue>
  {
    #region Attributes

    /// <summary>
    /// Extra serialization keys, written by GetObjectData and read by the serialization
    /// constructor.
    /// </summary>
    private static readonly string ValueNameDictionaryStorage = "DictionaryStorage";
    private static readonly string ValueNameNullPairKeysAllowed = "NullPairKeysAllowed";
    private static readonly string ValueNameNullPairValuesAllowed = "NullPairValuesAllowed";
    private readonly bool myNullPairKeysAllowed;
    private readonly bool myNullPairValuesAllowed;
    /// <summary>
    /// The same object the base holds as its ICollection storage, kept here typed as a dictionary
    /// for key lookups.
    /// </summary>
    [NotNull] private readonly IDictionary<TKey, TValue> myStorage;

    #endregion

    #region Properties

    public bool NullPairKeysAllowed
    {
      get { return myNullPairKeysAllowed; }
    }

    public bool NullPairValuesAllowed
    {
      get { return myNullPairValuesAllowed; }
    }

    #endregion

    #region Overident Methods

    /// <summary>
    /// Appends the dictionary entries after the base ones. The base Storage entry is still written,
    /// while the serialization constructor reads DictionaryStorage.
    /// </summary>
    protected override void GetObjectData(SerializationInfo info, StreamingContext context)
    {
      base.GetObjectData(info, context);
      info.AddValue(ValueNameDictionaryStorage, myStorage);
      info.AddValue(ValueNameNullPairKeysAllowed, myNullPairKeysAllowed);
      info.AddValue(ValueNameNullPairValuesAllowed, myNullPairValuesAllowed);
    }

    /// <summary>
    /// Replaces the base add entirely, so the base null and Contains checks do not run. The checks
    /// here compare against default, so with int keys and NullPairKeysAllowed false, a key of 0 is
    /// rejected too.
    /// </summary>
    protected override bool InternalAdd(KeyValuePair<TKey, TValue> value, object cookie)
    {
      if (!NullPairKeysAllowed && Equals(value.Key, default(TKey)))
        throw new ArgumentException("Null keys are not allowed.");

      if (!NullPairValuesAllowed && Equals(value.Value, default(TValue)))
        throw new ArgumentException("Null values are not allowed.");

      // Uniqueness is by key: adding ("a", 2) while ("a", 1) is present counts as a duplicate even
      // though the pairs differ.
      if (ContainsKey(value.Key))
      {
        if (SuppressItemErrors)
        {
          return false;
        }

        throw new ArgumentException(
          string.Format(
            "Could not add a key “{0}” to the dictionary because the key is already present in the dictionary.",
            value.Key), "value");
      }

      if (FireBeforeAddRemove(JetBrains.DataFlow.AddRemove.Add, value, cookie))
        return false;

      // The pair is added through the ICollection view of the dictionary.
      myLock.Enter();
      try
      {
        ((ICollection<KeyValuePair<TKey, TValue>>)myStorage).Add(value);
      }
      finally
      {
        myLock.Exit();
      }

      FireAddRemove(JetBrains.DataFlow.AddRemove.Add, value, cookie);
      FirePropertyChanged("Count");
      FireCollectionChanged(value, JetBrains.DataFlow.AddRemove.Add);
      return true;
    }

    /// <summary>
    /// The existence check uses the key only. The removal itself passes the whole pair to the
    /// storage, and its result, checked below, is whatever the storage reports for that pair.
    /// </summary>
    protected override bool InternalRemove(KeyValuePair<TKey, TValue> value, object cookie)
    {
      if (!NullPairKeysAllowed && Equals(value.Key, default(TKey)))
        throw new ArgumentException("Null keys are not allowed.");

      if (!NullPairValuesAllowed && Equals(value.Value, default(TValue)))
        throw new ArgumentException("Null values are not allowed.");

      if (!ContainsKey(value.Key))
      {
        if (SuppressItemErrors)
        {
          return false;
        }

        throw new ArgumentException(
            string.Format(
                "could not remove the item “{0}”:“{1}” because it is not present in the collection.",
                value.Key, value.Value), "value");
      }

      if (FireBeforeAddRemove(JetBrains.DataFlow.AddRemove.Remove, value, cookie))
        return false;

      bool r;
      myLock.Enter();
      try
      {
        r = ((ICollection<KeyValuePair<TKey, TValue>>)myStorage).Remove(value);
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

        throw new InvalidOperationException(string.Format("Could not remove the item “{0}” due to an unknown reason.", value));
      }

      FireAddRemove(JetBrains.DataFlow.AddRemove.Remove, value, cookie);
      FirePropertyChanged("Count");
      FireCollectionChanged(value, JetBrains.DataFlow.AddRemove.Remove);
      return true;
    }

    #endregion

    #region IDictionaryEvents<TKey,TValue>

    /// <summary>
    /// Reads return whatever the storage gives for the key. Writes go through the cookie indexer
    /// with a null cookie.
    /// </summary>
    public TValue this[TKey key]
    {
      get
      {
        myLock.Enter();
        try
        {
          return myStorage[key];
        }
        finally
        {
          myLock.Exit();
        }
      }
      set { this[key, null] = value; }
    }

    /// <summary>
    /// Adds dynamically an element to the dictionary with null cookie.
    /// </summary>
    public void Add(TKey key, TValue value)
    {
      InternalAdd(new KeyValuePair<TKey, TValue>(key, value), null);
    }

    public bool ContainsKey(TKey key)
    {
      myLock.Enter();
      try
      {
        return myStorage.ContainsKey(key);
      }
      finally
      {
        myLock.Exit();
      }
    }

    /// <summary>
    /// Looks up the current value first so the full pair can be passed to InternalRemove. A missing
    /// key throws, or returns false when SuppressItemErrors is set.
    /// </summary>
    public bool Remove(TKey key)
    {
      TValue value;
      if (!TryGetValue(key, out value))
      {
        if (SuppressItemErrors)
        {
          return false;
        }

        throw new ArgumentException(
          string.Format(
            "Could not remove the item “{0}” because it is not present in the collection.", key), "key");
      }

      return InternalRemove(new KeyValuePair<TKey, TValue>(key, value), null);
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      myLock.Enter();
      try
      {
        return myStorage.TryGetValue(key, out value);
      }
      finally
      {
        myLock.Exit();
      }
    }

    /// <summary>
    /// Gets the value or creates the value if it is missing
    /// </summary>
    /// <param name="key">The key.</param>
    /// <param name="funcCreateIfMissing">Returns the value to add to the dictionary if it is missing.</param>
    public TValue TryGetValue(TKey key, [NotNull] Func<TValue> funcCreateIfMissing)
    {
      // The factory runs only when the key is missing, inside the lock region. Its value is
      // returned whether or not InternalAdd stored it; a veto makes InternalAdd return false.
      if (funcCreateIfMissing == null)
        throw new ArgumentNullException("funcCreateIfMissing");

      TValue value;
      myLock.Enter();
      try
      {
        if (!myStorage.TryGetValue(key, out value))
        {
          value = funcCreateIfMissing();
          InternalAdd(new KeyValuePair<TKey, TValue>(key, value), null);
        }
      }
      finally
      {
        myLock.Exit();
      }

      return value;
    }

    /// <summary>
    /// Returns the storage's own Keys collection. The lock covers only fetching it, not later reads
    /// from it.
    /// </summary>
    public ICollection<TKey> Keys
    {
      get
      {
        myLock.Enter();
        try
        {
          return myStorage.Keys;
        }
        finally
        {
          myLock.Exit();
        }
      }
    }

    /// <summary>
    /// Same as Keys: the lock covers only fetching the storage's Values collection.
    /// </summary>
    public ICollection<TValue> Values
    {
      get
      {
        myLock.Enter();
        try
        {
          return myStorage.Values;
        }
        finally
        {
          myLock.Exit();
        }
      }
    }

    /// <summary>
    /// Adds dynamically an element to the dictionary with specified cookie.
    /// </summary>
    public TValue this[TKey key, object cookie]
    {
      // Replaces an existing entry with a Remove followed by an Add using the same cookie, so
      // subscribers see both. For example, with "a" mapped to 1, setting 2 removes ("a", 1) and
      // then adds ("a", 2), while setting 1 returns without any event.
      set
      {
        myLock.Enter();
        try
        {
          TValue val;
          if (TryGetValue(key, out val))
          {
            if (Equals(value, val))
              return;

            InternalRemove(new KeyValuePair<TKey, TValue>(key, val), cookie);
          }

          InternalAdd(new KeyValuePair<TKey, TValue>(key, value), cookie);
        }
        finally
        {
          myLock.Exit();
        }
      }
    }

    #endregion

    #region Constructors

    /// <summary>
    /// Always passes true for uniqueness to the base, while the key check in the overridden
    /// InternalAdd is what rejects duplicates here.
    /// </summary>
    public DictionaryEvents(Lifetime lifetime, [NotNull] PropertyId<KeyValuePair<TKey, TValue>> id, [NotNull] IDictionary<TKey, TValue> storage, bool bNullKeysAllowed, bool bNullValuesAllowed, ILogger logger = null)
      : base(lifetime, id, storage, true, logger)
    {
      if (storage == null) throw new ArgumentNullException("storage");
      myStorage = storage;
      myNullPairKeysAllowed = bNullKeysAllowed;
      myNullPairValuesAllowed = bNullValuesAllowed;
    }

    /// <summary>
    /// Defaults to a new Dictionary and the eternal lifetime, with both default keys and default
    /// values allowed.
    /// </summary>
    public DictionaryEvents([NotNull] string id)
      : this(EternalLifetime.Instance, new PropertyId<KeyValuePair<TKey, TValue>>(id), new Dictionary<TKey, TValue>(), true, true)
    { }

    public DictionaryEvents([NotNull] Lifetime lifetime, [NotNull] string id)
      : this(lifetime, new PropertyId<KeyValuePair<TKey, TValue>>(id), new Dictionary<TKey, TValue>(), true, true)
    { }

    public DictionaryEvents([NotNull] string id, bool bNullKeysAllowed, bool bNullValuesAllowed)
      : this(EternalLifetime.Instance, new PropertyId<KeyValuePair<TKey, TValue>>(id), new Dictionary<TKey, TValue>(), bNullKeysAllowed, bNullValuesAllowed)
    {
      myNullPairKeysAllowed = bNullKeysAllowed;
      myNullPairValuesAllowed = bNullValuesAllowed;
    }

    public DictionaryEvents(Lifetime lifetime, [NotNull] string id, bool bNullKeysAllowed, bool bNullValuesAllowed)
      : this(lifetime, new PropertyId<KeyValuePair<TKey, TValue>>(id), new Dictionary<TKey, TValue>(), bNullKeysAllowed,
             bNullValuesAllowed)
    {
      myNullPairKeysAllowed = bNullKeysAllowed;
      myNullPairValuesAllowed = bNullValuesAllowed;
    }

    /// <summary>
    /// Initializes a new instance of the <see cref="DictionaryEvents{TKey,TValue}"/> class.
    /// </summary>
    /// <param name="info">The info.</param>
    /// <param name="context">The context.</param>
    protected DictionaryEvents(SerializationInfo info, StreamingContext context)
      : this(
        EternalLifetime.Instance,
        info.GetValue<PropertyId<KeyValuePair<TKey, TValue>>>(ValueNameId),
        info.GetValue<IDictionary<TKey, TValue>>(ValueNameDictionaryStorage),
        info.GetBoolean(ValueNameNullPairKeysAllowed),
        info.GetBoolean(ValueNameNullPairValuesAllowed))
    {
    }

    #endregion

  }
}
