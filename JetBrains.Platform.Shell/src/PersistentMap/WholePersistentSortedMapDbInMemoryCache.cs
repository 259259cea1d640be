/*
 * Caches an entire persistent sorted map in a dictionary guarded by one lock. Reads first make
 * sure the load from the underlying map has happened, then answer from the dictionary. Writes
 * update the dictionary and queue an entry in myPending, which Flush writes to the underlying map
 * in one database transaction. Ordered enumeration and snapshots come from the underlying map
 * after a Flush, so they include every queued write, while Keys and Values hand out copies.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using JetBrains.Annotations;

namespace JetBrains.Application.PersistentMap
{
  /// <summary>
  /// Keeps the whole of a persistent map in memory. Reads are served from memory once the map is
  /// loaded (at once for FullSync, on a worker thread for FullAsync, at the first read for Lazy).
  /// Writes go to memory and to the underlying map: with a batch size they are queued and written
  /// together when the batch fills up, otherwise at once. With NoWriteAllocate a write of a key not
  /// in memory goes to the underlying map only.
  /// </summary>
  internal class WholePersistentSortedMapDbInMemoryCache<TKey, TValue> : ICachedPersistentSortedMap<TKey, TValue>
  {
    [NotNull] private readonly IKeyValueDb myDb;
    [NotNull] private readonly IPersistentSortedMap<TKey, TValue> myUnderlying;
    private readonly WritePolicy myWritePolicy;
    private readonly WriteMiss myWriteMiss;
    private readonly object myLock = new object();
    [NotNull] private readonly Dictionary<TKey, TValue> myCache;
    /// <summary>Queued writes: a key with no value is a removal.</summary>
    [NotNull] private readonly List<KeyValuePair<TKey, KeyValuePair<bool, TValue>>> myPending = new List<KeyValuePair<TKey, KeyValuePair<bool, TValue>>>();
    /// <summary>
    /// EnsureLoaded reads this outside the lock on its first check; volatile makes a load finished
    /// on another thread visible there.
    /// </summary>
    private volatile bool myIsLoaded;

    public WholePersistentSortedMapDbInMemoryCache([NotNull] IKeyValueDb db, [NotNull] IPersistentSortedMap<TKey, TValue> underlyingDb, int capacity, WritePolicy writePolicy, WriteMiss writeMiss, CacheLoad cacheLoad, int concurrencyLevel)
    {
      if (db == null) throw new ArgumentNullException("db");
      if (underlyingDb == null) throw new ArgumentNullException("underlyingDb");
      myDb = db;
      myUnderlying = underlyingDb;
      myWritePolicy = writePolicy;
      myWriteMiss = writeMiss;
      // A negative capacity becomes zero.
      myCache = new Dictionary<TKey, TValue>(Math.Max(capacity, 0));
      // Any other mode loads nothing here; the load then waits for the first call of EnsureLoaded.
      switch (cacheLoad)
      {
        case CacheLoad.FullSync:
          EnsureLoaded();
          break;
        case CacheLoad.FullAsync:
          ThreadPool.QueueUserWorkItem(_ => EnsureLoaded());
          break;
      }
    }

    private void EnsureLoaded()
    {
      if (myIsLoaded)
        return;
      lock (myLock)
      {
        if (myIsLoaded)
          return;
        // A key already in the dictionary was written before the load finished, so its newer value
        // is kept instead of the stored one.
        foreach (var pair in myUnderlying)
          if (!myCache.ContainsKey(pair.Key))
            myCache.Add(pair.Key, pair.Value);
        myIsLoaded = true;
      }
    }

    private void Write(TKey key, bool isSet, TValue value)
    {
      lock (myLock)
      {
        if (isSet)
        {
          // With NoWriteAllocate a key absent from the dictionary is not added; the write still
          // reaches the underlying map through the queue.
          if (myWriteMiss == WriteMiss.WriteAllocate || myCache.ContainsKey(key))
            myCache[key] = value;
        }
        else
          myCache.Remove(key);
        // Removals are queued as well, even for keys that were never present.
        myPending.Add(new KeyValuePair<TKey, KeyValuePair<bool, TValue>>(key, new KeyValuePair<bool, TValue>(isSet, value)));
        // A batch size of zero or less counts as one, so every write flushes; with a batch size of
        // 3 the third queued write flushes all three. Flush takes myLock again, which Monitor
        // allows on the same thread.
        if (myPending.Count >= Math.Max(myWritePolicy.BatchSize, 1))
          Flush();
      }
    }

    /// <summary>Writes the queued changes to the underlying map in one transaction.</summary>
    public void Flush()
    {
      lock (myLock)
      {
        if (myPending.Count == 0)
          return;
        // Changes are applied in their queued order, so the last write to a key wins.
        using (var transaction = myDb.StartTransaction())
        {
          foreach (var write in myPending)
          {
            if (write.Value.Key)
              transaction.Add(myUnderlying, write.Key, write.Value.Value);
            else
              transaction.Remove(myUnderlying, write.Key);
          }
          transaction.Commit();
        }
        // The queue is cleared only after Commit returns; if the transaction throws, the writes
        // stay queued.
        myPending.Clear();
      }
    }

    /// <summary>
    /// Copies under the lock, so callers can iterate without holding myLock while other threads
    /// write.
    /// </summary>
    private Dictionary<TKey, TValue> Snapshot()
    {
      EnsureLoaded();
      lock (myLock)
        return new Dictionary<TKey, TValue>(myCache);
    }

    public IKeyValueDb GetDb()
    {
      return myDb;
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(bool reveredOrder)
    {
      // Queued writes go out first, because enumeration reads the underlying map in its own order.
      Flush();
      return myUnderlying.GetEnumerator(reveredOrder);
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator(bool reveredOrder, TKey fromKey)
    {
      Flush();
      return myUnderlying.GetEnumerator(reveredOrder, fromKey);
    }

    public IPersistentSortedMap<TKey, TValue> GetInSnapshot(IKeyValueDb snapshot)
    {
      Flush();
      return myUnderlying.GetInSnapshot(snapshot);
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      return GetEnumerator(false);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public void Add(KeyValuePair<TKey, TValue> item)
    {
      Add(item.Key, item.Value);
    }

    public void Clear()
    {
      // Each key goes through Remove, so Clear queues one removal per key and may flush several
      // batches.
      foreach (var key in Snapshot().Keys)
        Remove(key);
    }

    public bool Contains(KeyValuePair<TKey, TValue> item)
    {
      TValue value;
      // Values are compared with the default equality of TValue.
      return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      ((ICollection<KeyValuePair<TKey, TValue>>) Snapshot()).CopyTo(array, arrayIndex);
    }

    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
      return Contains(item) && Remove(item.Key);
    }

    public int Count
    {
      get
      {
        EnsureLoaded();
        lock (myLock)
          return myCache.Count;
      }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    public bool ContainsKey(TKey key)
    {
      TValue value;
      return TryGetValue(key, out value);
    }

    public void Add(TKey key, TValue value)
    {
      Write(key, true, value);
    }

    public bool Remove(TKey key)
    {
      // Reports whether the key was present before; the removal is queued either way.
      bool had = ContainsKey(key);
      Write(key, false, default(TValue));
      return had;
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      EnsureLoaded();
      lock (myLock)
      {
        if (myCache.TryGetValue(key, out value))
          return true;
        // A key written without allocation is only in the underlying map.
        if (myWriteMiss == WriteMiss.NoWriteAllocate)
        {
          // Flushing first lets the lookup see queued writes of keys the dictionary does not hold.
          Flush();
          return myUnderlying.TryGetValue(key, out value);
        }
        return false;
      }
    }

    public TValue this[TKey key]
    {
      get
      {
        TValue value;
        // A missing key throws, as IDictionary requires, rather than returning a default value.
        if (!TryGetValue(key, out value))
          throw new KeyNotFoundException();
        return value;
      }
      set { Write(key, true, value); }
    }

    public ICollection<TKey> Keys
    {
      // A copy of the keys taken under the lock; later writes do not change it.
      get { return Snapshot().Keys.ToList(); }
    }

    public ICollection<TValue> Values
    {
      get { return Snapshot().Values.ToList(); }
    }
  }
}
