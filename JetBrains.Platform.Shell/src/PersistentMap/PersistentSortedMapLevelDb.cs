/*
 * Presents one logical map stored in a shared LevelDB database as a sorted IDictionary, identified
 * by a one-byte UniqueId, with keys and values converted through the given marshallers.
 * Enumeration goes through LevelDbMapEnumerator over DbHandle, so a map obtained from
 * GetInSnapshot reads the snapshot and reports IsReadOnly. Keys and Values build full lists by
 * walking the whole map, and the indexer setter simply calls Add.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Application.PersistentMap
{
  internal unsafe partial class PersistentSortedMapLevelDb<TKey, TValue> : IPersistentSortedMap<TKey, TValue>
  {
    internal readonly byte UniqueId;
    internal readonly IUnsafeMarshaller<TKey> KeyMarshaller;
    internal readonly IUnsafeMarshaller<TValue> ValueMarshaller;
    internal readonly KeyValueLevelDbImpl DbHandle;

    internal PersistentSortedMapLevelDb(IKeyValueDb db, byte mapUniqueId, IUnsafeMarshaller<TKey> keyMarshaller,
      IUnsafeMarshaller<TValue> valueMarshaller)
    {
      DbHandle = (KeyValueLevelDbImpl) db;
      UniqueId = mapUniqueId;
      // 0xFF is rejected as an id, so the valid ids run from 0 to 254.
      if (UniqueId == 0xFF)
        throw new ArgumentException("Illegal value for unique id:" + UniqueId);
      KeyMarshaller = keyMarshaller;
      ValueMarshaller = valueMarshaller;
    }

    #region Implementation of IEnumerable

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      return new LevelDbMapEnumerator<TKey, TValue>(this, false);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion

    #region Implementation of ICollection<KeyValuePair<TKey,TValue>>

    public void Add(KeyValuePair<TKey, TValue> item)
    {
      Add(item.Key, item.Value);
    }

    public void Clear()
    {
      throw new NotImplementedException();
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      foreach (KeyValuePair<TKey, TValue> kvp in this)
      {
        // The check runs before each store. Copying 5 entries from index 3 into an array of length
        // 7 writes indexes 3 to 6 and then throws on the fifth entry instead of overrunning the
        // array.
        if (arrayIndex == array.Length)
          throw new ArgumentException("Too small array length for copying persistent dictionary: " + array.Length);
        array[arrayIndex++] = kvp;
      }
    }

    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
      Remove(item.Key);
      return true;
    }

    public bool IsReadOnly
    {
      get { return DbHandle.SnapshotPtr != IntPtr.Zero; }
    }

    #endregion

    #region Implementation of IDictionary<TKey,TValue>

    public TValue this[TKey key]
    {
      get
      {
        TValue value;
        // A missing key surfaces as KeyNotFoundException, as with the IDictionary indexer;
        // TryGetValue is the way to probe without an exception.
        if (!TryGetValue(key, out value))
          throw new KeyNotFoundException();
        return value;
      }
      set { Add(key, value); }
    }

    public ICollection<TKey> Keys
    {
      get
      {
        var result = new List<TKey>();
        // The using block destroys the native iterator even if unmarshalling throws. The returned
        // list is a copy, not a live view.
        using (var enumerator = new LevelDbMapEnumerator<TKey, TValue>(this, false))
        {
          while (enumerator.MoveNext())
            result.Add(enumerator.CurrentKey);
        }
        return result;
      }
    }

    public ICollection<TValue> Values
    {
      get
      {
        var result = new List<TValue>();
        using (var enumerator = new LevelDbMapEnumerator<TKey, TValue>(this, false))
        {
          while (enumerator.MoveNext())
            result.Add(enumerator.CurrentValue);
        }
        return result;
      }
    }

    #endregion

    #region Implementation of IPersistentSortedMap<TKey,TValue>

    public IKeyValueDb GetDb()
    {
      return DbHandle;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(bool reveredOrder)
    {
      return new LevelDbMapEnumerator<TKey, TValue>(this, reveredOrder);
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(bool reveredOrder, TKey fromKey)
    {
      return new LevelDbMapEnumerator<TKey, TValue>(this, fromKey, reveredOrder);
    }

    public IPersistentSortedMap<TKey, TValue> GetInSnapshot(IKeyValueDb snapshot)
    {
      // The snapshot map reuses this map's id and marshallers, so it reads the same logical map as
      // it was when the snapshot was taken.
      if (!snapshot.IsSnapshot)
        throw new ArgumentException("Parameter is not snapshot: " + snapshot);
      return new PersistentSortedMapLevelDb<TKey, TValue>(snapshot, UniqueId, KeyMarshaller, ValueMarshaller);
    }

    #endregion

  }
}
