/*
 * Keeps a bounded set of recently touched items, in most-recent-first order, behind one lock.
 * Items live in an open-addressing hash table. A doubly linked recency list runs through the same
 * array, by index. Touch moves an item to the front of the list, or inserts it there. When the
 * count goes above the requested capacity, the entry at the back is dropped. If an invalidation
 * time is given, a timer calls Evict every three seconds. Evict removes entries from the back that
 * have gone untouched for longer than that time, but keeps at least the survival threshold.
 * Removal shifts later probe-chain entries back, so lookups never need tombstones.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using JetBrains.Annotations;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util.Caches
{
  [ThreadSafe]
  public class LRUWeakRefRetainerCache<T> : IDisposable, IWeakRefRetainerCache<T>
    where T : class
  {
    internal static readonly Statistics Statistics = Statistics.Allocate(typeof (LRUWeakRefRetainerCache<T>));

    /// <summary>
    /// Item set to null marks an empty bucket. Nxt and Prev are indices into myEntries: Nxt points
    /// toward the tail (older entries) and Prev toward the head (newer entries).
    /// </summary>
    internal struct Entry
    {
      internal T Item;
      internal int Nxt;
      internal int Prev;
      internal long LastAccessTime;

      public Entry(T item, int nxt, int prev)
      {
        Item = item;
        Nxt = nxt;
        Prev = prev;
        LastAccessTime = Environment.TickCount;
      }
    }

    private int myCount;
    private readonly int myCapacity;
    private readonly Entry[] myEntries;
    private readonly IEqualityComparer<T> myEqualityComparer;
    private readonly object myLock;
    /// <summary>
    /// Probe step between buckets in a collision chain, also a prime.
    /// </summary>
    private readonly int myNextBucketShift;

    private readonly int myInitialCapacity;

    /// <summary>
    /// Interval in milliseconds
    /// </summary>
    public const long EvictionTimerIntervalMillis = 3000;

    /// <summary>
    /// Interval in milliseconds
    /// </summary>
    private readonly long myInvalidateTimeMillis;

    /// <summary>
    /// Evict stops removing once Count is at or below this value, even if entries have expired.
    /// </summary>
    private readonly int myInvalidationSurvivalThreshold;
    [UsedImplicitly]
    private readonly Timer myTimer;

    private const int EntryPointerNull = -1;
    private const double LoadFactor = 0.70;

    /// <summary>
    /// Index 0 is the list head and index 1 the tail sentinel, so hash bucket b is stored at b + 2.
    /// </summary>
    private const int SpecialEntriesOffset = 2;
    private const int HeadEntryIdx = 0;
    private const int TailEntryIdx = 1;

    public LRUWeakRefRetainerCache(int capacity, IEqualityComparer<T> comparer = null,
                            long invalidateTimeInMillis = 0, int invalidationSurvivalThreshold = 0)
    {
      if (capacity <= 0) throw new ArgumentException($"size must be greater than zero, actual: {capacity}");
      if (invalidationSurvivalThreshold < 0)
        throw new ArgumentException($"invalidationSurvivalThreshold is negative: {invalidationSurvivalThreshold}");
      myEqualityComparer = comparer ?? EqualityComparer<T>.Default;
      myInitialCapacity = capacity;
      myLock = new object();
      myInvalidateTimeMillis = invalidateTimeInMillis;
      myInvalidationSurvivalThreshold = invalidationSurvivalThreshold;
      // The table gets at least capacity / 0.7 slots and at least 13, so load stays under the
      // factor. Example: capacity 10 gives ceil(14.29) = 15, and then PrimeFinder.NextPrime(15).
      myCapacity = PrimeFinder.NextPrime((int) Math.Max(Math.Ceiling(capacity/LoadFactor), 13));
      myNextBucketShift = PrimeFinder.NextPrime(myCapacity/2);
      myEntries = new Entry[myCapacity + SpecialEntriesOffset];
      Reset();

      if (invalidateTimeInMillis > 0)
      {
        // Exceptions from the timer thread are logged rather than thrown.
        myTimer = new Timer(_ =>
        {
          try
          {
            Evict();
          }
          catch (Exception exception)
          {
            Logger.LogException(exception);
          }
        }, null, EvictionTimerIntervalMillis, EvictionTimerIntervalMillis);
      }
    }

    private void Reset()
    {
      for (int i = 0; i != myEntries.Length; i++)
      {
        SetEmpty(i);
      }
      myCount = 0;
      // Head and tail point at each other, so an empty list has tail.Prev equal to the head.
      LinkEntries(HeadEntryIdx, TailEntryIdx);
      LinkEntries(TailEntryIdx, HeadEntryIdx);
    }

    private int InitBucket(T key)
    {
      // The remainder of a negative hash code is negative, so it is wrapped. Example: hash -5 with
      // capacity 17 gives 12, stored at 14.
      int bucket = myEqualityComparer.GetHashCode(key) % myCapacity;
      if (bucket < 0) bucket += myCapacity;
      return bucket + SpecialEntriesOffset;
    }

    private int NextBucket(int prevBucket)
    {
      // Removes the offset, steps by myNextBucketShift modulo the table size, then adds the offset
      // back.
      return (prevBucket - SpecialEntriesOffset + myNextBucketShift)%myCapacity + SpecialEntriesOffset;
    }

    private bool IsEmptyBucket(int bucket)
    {
      return Equals(myEntries[bucket].Item, null);
    }

    private void LinkEntries(int indexFirst, int indexSecond)
    {
      myEntries[indexFirst].Nxt = indexSecond;
      myEntries[indexSecond].Prev = indexFirst;
    }

    private bool TouchInternal(T item)
    {
      var bucket = InitBucket(item);
      while (!IsEmptyBucket(bucket))
      {
        var entry = myEntries[bucket];
        if (myEqualityComparer.Equals(entry.Item, item))
        {
          // An entry already first in the list stays in place; any other entry is unlinked and
          // then promoted.
          if (entry.Prev != HeadEntryIdx)
          {
            LinkEntries(entry.Prev, entry.Nxt);
            Promote(bucket);
          }
          myEntries[bucket].LastAccessTime = Environment.TickCount;
          return true;
        }
        bucket = NextBucket(bucket);
      }
      // The probe loop stopped at the first empty bucket in the chain, so the new item goes there.
      myEntries[bucket].Item = item;
      myEntries[bucket].LastAccessTime = Environment.TickCount;
      myCount++;
      Promote(bucket);
      // Runs after insertion, so the count can be one above the requested capacity until the
      // oldest entry is dropped.
      EvictOne();
      return false;
    }

    private void Promote(int bucket)
    {
      // Puts the bucket between the head and the current first entry.
      int headNxt = myEntries[HeadEntryIdx].Nxt;
      LinkEntries(HeadEntryIdx, bucket);
      LinkEntries(bucket, headNxt);
    }

    private void SetEmpty(int bucket)
    {
      myEntries[bucket].Nxt = EntryPointerNull;
      myEntries[bucket].Prev = EntryPointerNull;
      myEntries[bucket].Item = null;
    }

    private bool RemoveInternal(T item)
    {
      var bucket = InitBucket(item);
      while (!IsEmptyBucket(bucket))
      {
        if (myEqualityComparer.Equals(myEntries[bucket].Item, item))
        {
          RemoveFromBucket(bucket);
          return true;
        }

        bucket = NextBucket(bucket);
      }
      return false;
    }

    /// <summary>
    /// Walks the list from the tail back to the head. It throws when more steps are taken than
    /// there are array slots, which means a cycle, or when any pointer is negative.
    /// </summary>
    public void VerifyCorrect()
    {
      var buckets = 0;
      var cur = myEntries[TailEntryIdx].Prev;
      while (cur != HeadEntryIdx)
      {
        if (++buckets >= myEntries.Length) throw new InvalidOperationException("Cycles in cache's linked list");
        var entry = myEntries[cur];
        if (entry.Nxt < 0 || entry.Prev < 0)
          throw new InvalidOperationException($"Bad bucket: {cur} with invalid pointers");
        cur = entry.Prev;
      }
      var tail = myEntries[TailEntryIdx];
      if (tail.Nxt < 0 || tail.Prev < 0)
        throw new InvalidOperationException($"Bad bucket: {cur} with invalid pointers");
      var head = myEntries[HeadEntryIdx];
      if (head.Nxt < 0 || head.Prev < 0)
        throw new InvalidOperationException($"Bad bucket: {cur} with invalid pointers");
    }

    /// <summary>
    /// Skip pass, tail pass and head pass, and try to find new dest bucket right after.
    /// </summary>
    private int RemoveFromBucket(int bucket)
    {
      // Unlinks the entry first. The loop below then fills the hole it leaves in the probe chain.
      var entry = myEntries[bucket];
      LinkEntries(entry.Prev, entry.Nxt);

      // The returned value is the removed entry's newer neighbour, which lets the eviction walk go
      // on toward the head.
      var ret = myEntries[bucket].Prev;
      var nextBucket = NextBucket(bucket);
      var passes = 1;
      // passes counts the probe steps from the hole to nextBucket. The inner loop walks at most
      // that many steps from the entry's home bucket. If it never reaches nextBucket, the home
      // bucket lies at or before the hole, so the entry moves into the hole, keeps its list links,
      // and its old bucket becomes the new hole.
      while (!IsEmptyBucket(nextBucket))
      {
        var desired = InitBucket(myEntries[nextBucket].Item);
        var pass = 0;
        while (true)
        {
          if (pass == passes)
          {
            myEntries[bucket].Item = myEntries[nextBucket].Item;
            myEntries[bucket].LastAccessTime = myEntries[nextBucket].LastAccessTime;
            LinkEntries(myEntries[nextBucket].Prev, bucket);
            LinkEntries(bucket, myEntries[nextBucket].Nxt);
            // The neighbour being returned may itself have moved, so the returned index follows
            // it.
            if (nextBucket == ret) ret = bucket;
            bucket = nextBucket;

            passes = 0;
            break;
          }
          if (desired == nextBucket) break;
          desired = NextBucket(desired);
          pass++;
        }
        nextBucket = NextBucket(nextBucket);
        passes++;
      }
      SetEmpty(bucket);
      myCount--;
      return ret;
    }

    private bool ContainsInternal(T item)
    {
      var bucket = InitBucket(item);
      while (!IsEmptyBucket(bucket))
      {
        var entry = myEntries[bucket];
        if (myEqualityComparer.Equals(entry.Item, item)) return true;
        bucket = NextBucket(bucket);
      }
      return false;
    }

    private void EvictOne()
    {
      // Acts only once the count goes above the requested capacity, and then drops the least
      // recently touched entry.
      if (myInitialCapacity >= myCount) return;
      var oldestDataIdx = myEntries[TailEntryIdx].Prev;
      RemoveFromBucket(oldestDataIdx);
    }

    private int EvictLeastRecentlyTouchedInternal()
    {
      if (myInvalidateTimeMillis <= 0)
        return 0;
      
      var crTickCount = Environment.TickCount;
      int nRemovedEntries = 0;

      var ptrLeastAccessTime = myEntries[TailEntryIdx].Prev;
      while (ptrLeastAccessTime != HeadEntryIdx)
      {
        // Example: with a 5000 ms invalidation time and 20000 ticks now, an entry touched at 14000
        // is removed, since 19000 < 20000. An entry touched at 16000 ends the walk, because every
        // entry nearer the head was touched later.
        if (myEntries[ptrLeastAccessTime].LastAccessTime + myInvalidateTimeMillis >= crTickCount || Count <= myInvalidationSurvivalThreshold) break;
        ptrLeastAccessTime = RemoveFromBucket(ptrLeastAccessTime);
        nRemovedEntries++;
      }
      
      return nRemovedEntries;
    }

    #region public
    /// <summary>
    /// Updated specified item access time and promote it to 'recently used' state.
    /// Put item into cache if it is absent.
    /// </summary>
    /// <returns>true if item was in this cache</returns>
    public bool Touch(T item)
    {
      lock (myLock) return TouchInternal(item);
    }
    
    public bool Remove(T item)
    {
      lock (myLock) return RemoveInternal(item);
    }

    public void Clear()
    {
      lock (myLock) Reset();
    }

    public bool Contains(T item)
    {
      lock (myLock) return ContainsInternal(item);
    }

    public int Evict()
    {
      lock (myLock) return EvictLeastRecentlyTouchedInternal();
    }

    public int Count { get { return myCount; } }

    /// <summary>
    /// Does not dispose anything from its contents. Just clears internal structures.
    /// </summary>
    public void Dispose()
    {
      if (myTimer != null)
        myTimer.Dispose();
      Clear();
    }
    #endregion
  }
}
