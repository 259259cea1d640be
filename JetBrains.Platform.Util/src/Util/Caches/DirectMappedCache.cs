/*
 * Caches values in a fixed-size array where each key maps to exactly one slot by its hash, so a
 * colliding key simply overwrites the slot's previous occupant. A parallel bit array marks which
 * slots hold an entry, which tells a stored default key apart from an empty slot. Sixteen lock
 * objects guard the slots by stripe: slot i is protected by lock i mod 16, and every single-slot
 * read or write below runs under that stripe's lock. Clear instead takes all sixteen locks at once
 * before wiping the arrays.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;

namespace JetBrains.Util.Caches
{
  /// <summary>
  /// DirectMappedCache is a 1-way associative cache (e.g. every bucket may contain only one value).
  /// In case of hash collisions value is simply overriden. This has a benefit in memory
  /// and allocation rate - keys and values are CLR-inlined to the fixed size buffer, no GC
  /// pressure is made by this cache.
  /// Direct-mapped caches may have high conflict rates, so a cache with larger capacity
  /// might be needed. Another option is to inline cache in the object being cached via IInlineCache interface.
  /// This way we never trash our cache.
  /// </summary>
  /// <typeparam name="TKey">Cache 1 type</typeparam>
  /// <typeparam name="TValue">Cache 2 type</typeparam>
  [ThreadSafe]
  public class DirectMappedCache<TKey, TValue> : IDictionaryBasedCache<TKey, TValue>
  {
    internal static readonly Statistics Statistics = JetBrains.Util.Statistics.Allocate(typeof(DirectMappedCache<TKey, TValue>));

    private const int LocksCount = 16;
    /// <summary>
    /// Slot i holds the last key/value written to bucket i; its contents count only while bit i of
    /// myEntryStates is set.
    /// </summary>
    private readonly KeyValuePair<TKey, TValue>[] myEntries;
    private readonly IEqualityComparer<TKey> myEqualityComparer;
    private readonly object[] myLocks;

    private readonly System.Collections.BitArray myEntryStates;

    public DirectMappedCache(int size, IEqualityComparer<TKey> comparer = null)
    {
      // A zero size would make the modulo in GetBucket divide by zero, so it is rejected up front.
      if (size <= 0)
        throw new ArgumentException("size must be greater than zero, actual: " + size);

      myEqualityComparer = comparer ?? EqualityComparer<TKey>.Default;
      myLocks = new object[LocksCount];
      for (int i = 0; i < LocksCount; i++)
        myLocks[i] = new object();
      myEntries = new KeyValuePair<TKey, TValue>[size];
      myEntryStates = new System.Collections.BitArray(size);
    }

    private void Reset()
    {
      myEntryStates.SetAll(false);
      for (int i = 0; i < myEntries.Length; i++)
        myEntries[i] = default(KeyValuePair<TKey, TValue>);
    }

    private object GetLock(int index)
    {
      // Slots share locks by stripe, e.g. slots 3, 19 and 35 all use lock 3, so work on one of
      // them blocks the others.
      return myLocks[index % LocksCount];
    }

    private int GetBucket(TKey key)
    {
      // A negative hash gives a negative remainder, which is shifted into range: hash -7 with 5
      // slots gives -2, then 3.
      var v = myEqualityComparer.GetHashCode(key) % myEntries.Length;
      if (v < 0) v += myEntries.Length;
      return v;
    }

    [System.Diagnostics.Conditional("JET_MODE_STATISTICS")]
    private void StatisticsErosion(int idx)
    {
      myEntryStates.Get(idx);
    }

    private TValue GetOrCreateInternal<TKeyInheritor, TParam>(TKeyInheritor key, TParam param, object provider) where TKeyInheritor : TKey
    {
      var idx = GetBucket(key);
      // The provider below runs while this stripe lock is held, so two threads missing on the same
      // key cannot both compute it, and threads using any other slot of the stripe wait meanwhile.
      lock (GetLock(idx))
      {
        var current = myEntries[idx];
        TValue value;
        // Both checks are needed: a never-written slot holds a default key that could otherwise
        // compare equal to the lookup key.
        if (myEntryStates.Get(idx) && myEqualityComparer.Equals(current.Key, key))
        {
          value = current.Value;
        }
        else
        {
          // The provider arrives untyped; a two-argument delegate is tried first, otherwise it
          // must be the one-argument form passed by the overload that supplies a null param.
          var providerP = provider as Func<TKeyInheritor, TParam, TValue>;
          value = providerP != null ? providerP(key, param) : ((Func<TKeyInheritor, TValue>) provider)(key);
          // Replacing the pair is the eviction: whatever other key lived in this slot is lost.
          myEntries[idx] = new KeyValuePair<TKey, TValue>(key, value);
          myEntryStates.Set(idx, true);
        }

        return value;
      }
    }

    /// <summary>
    /// Returns the stored key instance that equals the argument, letting callers reuse one
    /// instance; when absent it returns default(TKey), which cannot be told apart from a stored
    /// default key.
    /// </summary>
    public TKey TryGetInternedKey(TKey key)
    {
      var idx = GetBucket(key);
      lock (GetLock(idx))
      {
        var current = myEntries[idx];

        if (myEntryStates.Get(idx) && myEqualityComparer.Equals(current.Key, key))
        {
          return current.Key;
        }

        return default(TKey);
      }
    }

    public TValue GetOrCreate<TKeyInheritor>(TKeyInheritor key, Func<TKeyInheritor, TValue> provider) where TKeyInheritor : TKey
    {
      return GetOrCreateInternal<TKeyInheritor, object>(key, null, provider);
    }

    public TValue GetOrCreate<TKeyInheritor, TParam>(TKeyInheritor key, TParam param,
      Func<TKeyInheritor, TParam, TValue> provider) where TKeyInheritor : TKey
    {
      return GetOrCreateInternal(key, param, provider);
    }

    /// <summary>
    /// No presence or equality check: the slot is overwritten whatever key it held.
    /// </summary>
    public void Add(TKey key, TValue value)
    {
      var bucket = GetBucket(key);
      lock (GetLock(bucket))
      {
        myEntries[bucket] = new KeyValuePair<TKey, TValue>(key, value);
        myEntryStates.Set(bucket, true);
      }
    }

    public bool Remove(TKey key)
    {
      var bucket = GetBucket(key);
      lock (GetLock(bucket))
      {
        if (myEntryStates.Get(bucket) && myEqualityComparer.Equals(myEntries[bucket].Key, key))
        {
          // Resetting the pair drops the references to the old key and value along with clearing
          // the flag.
          myEntries[bucket] = default(KeyValuePair<TKey, TValue>);
          myEntryStates.Set(bucket, false);
          return true;
        }

        return false;
      }
    }

    public bool ContainsKey(TKey key)
    {
      var idx = GetBucket(key);
      lock (GetLock(idx))
      {
        var current = myEntries[idx];
        return myEntryStates.Get(idx) && myEqualityComparer.Equals(current.Key, key);
      }
    }

    public void Clear()
    {
      try
      {
        // Locks are taken in ascending order; every other method here holds just one lock, so this
        // cannot deadlock with them, and no reader sees a half-cleared table.
        for (int i = 0; i < LocksCount; i++)
          Monitor.Enter(myLocks[i]);

        Reset();
      }
      finally
      {
        // Exits run in reverse order, and each failure is swallowed so one failing Exit, such as
        // for a lock never entered because Enter threw, does not stop the rest from being
        // released.
        for (int i = LocksCount - 1; i >= 0; i--)
        {
          try
          {
            Monitor.Exit(myLocks[i]);
          }
          catch (Exception)
          {
          }
        }
      }
    }
  }
}
