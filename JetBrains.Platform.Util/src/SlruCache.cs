/*
 * Caches values by key in a fixed pool of Entry slots whose indexes sit in two queues ordered most
 * recently used first: new values enter the probationary queue, and a hit there promotes the entry
 * to the protected queue, trading places with its least recently used entry once it is full.
 * Unused slots form a linked free list through Entry.NextFree, headed by myFirstFreeEntry.
 * GetValue runs Lookup and on a miss calls the producer and stores the result through Provide.
 * Lookup, Provide and Invalidate first run EvictConditionally, which at most once per period drops
 * entries the predicate accepts given their age.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains
{
  /// <summary>
  /// Segmented Lru cache with fixed size capacities for probationary and protected partitions.
  /// Values with the largest age are evicted by default; optional predicate can be specified to customize evictions.
  /// </summary>
  /// <typeparam name="K">Key type</typeparam>
  /// <typeparam name="V">Value type</typeparam>
  /// <remarks>
  /// Not thread safe.
  /// </remarks>
  public class SlruCache<K, V> : ICache<K, V>
  {

    [NotNull] private readonly Func<K, V> myProducer;

    /// <summary>
    /// One pool slot; Key and Value count only while its index is in a queue, otherwise NextFree
    /// links it into the free list.
    /// </summary>
    private struct Entry
    {
      public K Key;
      public V Value;
      public int NextFree; // index of next item of free list. if -1 then there is no free entry in the entry list.
      /// <summary>
      /// Set on store and on every hit; EvictFromQueue passes the predicate the time elapsed since
      /// then.
      /// </summary>
      public DateTime Timestamp;
    }

    [NotNull] private readonly Entry[] myEntries;

    /// <summary>
    /// Indexes into myEntries, position 0 most recently used; only the first myProbationarySize or
    /// myProtectedSize positions are meaningful.
    /// </summary>
    [NotNull] private readonly int[] myProbationaryQueue;
    [NotNull] private readonly int[] myProtectedQueue;

    [CanBeNull] private readonly IEqualityComparer<K> myComparer;

    private int myProbationarySize;
    private int myProtectedSize;
    private int myEntriesSize;
    /// <summary>
    /// Head of the free list, or -1 when every slot is in a queue.
    /// </summary>
    private int myFirstFreeEntry;
    private readonly TimeSpan myEvictPeriod;
    private readonly Func<K, V, TimeSpan, bool> myEvictPredicate;
    private DateTime myLastEvict;


    public SlruCache(int capacity) : this(capacity, capacity) { }

    public SlruCache(int capacity, Func<K, V, TimeSpan, bool> evictPredicate, TimeSpan evictionPeriod)
      : this(EmptyProducer, null, capacity, capacity, evictPredicate, evictionPeriod) { }

    public SlruCache(int probationaryCapacity, int protectedCapacity)
      : this(EmptyProducer, null, probationaryCapacity, protectedCapacity, EvictNever, TimeSpan.Zero) { }

    public SlruCache(IEqualityComparer<K> comparer, int probationaryCapacity, int protectedCapacity)
      : this(EmptyProducer, comparer, probationaryCapacity, protectedCapacity, EvictNever, TimeSpan.Zero) { }

    public SlruCache([NotNull] Func<K, V> producer) : this(producer, null, 100, 100, EvictNever, TimeSpan.Zero) { }

    public SlruCache([NotNull] Func<K, V> producer, int capacity)
      : this(producer, null, capacity, capacity, EvictNever, TimeSpan.Zero) { }

    public SlruCache([NotNull] Func<K, V> producer, int probationaryCapacity, int protectedCapacity)
      : this(producer, null, probationaryCapacity, protectedCapacity, EvictNever, TimeSpan.Zero) { }


    public SlruCache([NotNull] Func<K, V> producer, [CanBeNull] IEqualityComparer<K> equalityComparer,
                     int probationaryCapacity, int protectedCapacity,
                     Func<K, V, TimeSpan, bool> evictPredicate, TimeSpan evictionPeriod)
    {
      if (producer == null) throw new ArgumentNullException("producer");
      if (probationaryCapacity <= 0) throw new ArgumentOutOfRangeException("probationaryCapacity");
      if (protectedCapacity <= 0) throw new ArgumentOutOfRangeException("protectedCapacity");

      myProducer = producer;
      // The pool holds both capacities, so while the probationary queue has room some slot is
      // still free for Provide to pop.
      myEntries = new Entry[probationaryCapacity + protectedCapacity];
      myProbationaryQueue = new int[probationaryCapacity];
      myProtectedQueue = new int[protectedCapacity];
      myComparer = equalityComparer;
      myEvictPeriod = evictionPeriod;
      myEvictPredicate = evictPredicate;

      Initialize();
    }

    /// <summary>
    /// Chains every slot into the free list, e.g. capacities 2 and 2 give 0, 1, 2, 3, then -1, and
    /// empties both queues.
    /// </summary>
    private void Initialize()
    {
      myProbationarySize = 0;
      myProtectedSize = 0;
      myEntriesSize = 0;
      for (var i = 0; i < myEntries.Length - 1; i++)
      {
        myEntries[i] = new Entry{ NextFree = i + 1 };
      }
      myEntries[myEntries.Length - 1].NextFree = -1;
      myFirstFreeEntry = 0;
      myLastEvict = DateTime.Now;
    }

    public void EvictConditionally()
    {
      var timestamp = DateTime.Now;
      // A zero period disables time-based eviction; otherwise a call arriving sooner than one
      // period after the last pass returns at once.
      if (myEvictPeriod == TimeSpan.Zero || timestamp - myLastEvict < myEvictPeriod) return;

      EvictFromQueue(myProbationaryQueue, ref myProbationarySize, timestamp);
      EvictFromQueue(myProtectedQueue, ref myProtectedSize, timestamp);
      myLastEvict = timestamp;
    }

    /// <summary>
    /// Compacts the queue in place, keeping survivors in order and pushing evicted slots onto the
    /// free list; e.g. [5, 2, 7] with slot 2 rejected becomes [5, 7].
    /// </summary>
    private void EvictFromQueue(int[] queue, ref int size, DateTime now)
    {
      int writeIndex = 0;
      for (int i = 0; i < size; i++)
      {
        int entryIndex = queue[i];
        var entry = myEntries[entryIndex];
        if (myEvictPredicate(entry.Key, entry.Value, now - entry.Timestamp))
        { // evict
          myEntries[entryIndex].NextFree = myFirstFreeEntry;
          myEntries[entryIndex].Key = default(K);
          myEntries[entryIndex].Value = default(V);
          myFirstFreeEntry = entryIndex;
        }
        else
        {
          queue[writeIndex++] = entryIndex;
        }
      }
      size = writeIndex;
    }

    public int Count { get { return myProbationarySize + myProtectedSize; } }

    public void Invalidate(K key)
    {
      EvictConditionally();
      InvalidateImpl(key);
    }

    /// <summary>
    /// Provide removes a key before inserting it, so a key lives in at most one queue and protected
    /// is searched only on a probationary miss.
    /// </summary>
    private void InvalidateImpl(K key)
    {
      if (!RemoveKey(key, myProbationaryQueue, ref myProbationarySize))
        RemoveKey(key, myProtectedQueue, ref myProtectedSize);
    }

    /// <summary>
    /// Removes the first match and shifts later indexes left to keep their order; e.g. removing
    /// position 1 of [4, 1, 6] leaves [4, 6] and frees slot 1.
    /// </summary>
    private bool RemoveKey(K key, int[] queue, ref int size)
    {
      for (int i = 0; i < size; i++)
      {
        var entryIndex = queue[i];
        var entry = myEntries[entryIndex];
        if (KeysEqual(entry.Key, key))
        {
          if (i < size - 1)
            Array.Copy(queue, i + 1, queue, i, size - i - 1);
          size -= 1;

          myEntries[entryIndex].NextFree = myFirstFreeEntry;
          myEntries[entryIndex].Key = default(K);
          myEntries[entryIndex].Value = default(V);
          myFirstFreeEntry = entryIndex;
          return true;
        }
      }
      return false;
    }

    public void Clear()
    {
      Initialize();
    }

    public bool Lookup(K key, out V value)
    {
      EvictConditionally();

      // search the probationary segment, moving between segments if need be
      for (int i = 0; i < myProbationarySize; i++)
      {
        var entryIndex = myProbationaryQueue[i];
        var entry = myEntries[entryIndex];
        if (KeysEqual(entry.Key, key))
        {
          ProbationaryHit(i);
          value = entry.Value;
          // Entry is a struct, so the timestamp is written through the array rather than the local
          // copy.
          myEntries[entryIndex].Timestamp = DateTime.Now;
          return true;
        }
      }

      // search the protected segment now; move to front on hit.
      for (int i = 0; i < myProtectedSize; i++)
      {
        var entryIndex = myProtectedQueue[i];
        var entry = myEntries[entryIndex];
        if (KeysEqual(entry.Key, key))
        {
          ProtectedHit(i);
          value = entry.Value;
          myEntries[entryIndex].Timestamp = DateTime.Now;
          return true;
        }
      }
      value = default(V);
      return false;
    }

    public void Provide(K key, V value)
    {
      EvictConditionally();

      // Dropping any old entry first keeps each key in a single slot.
      InvalidateImpl(key);

      if (myProbationarySize < myProbationaryQueue.Length)
      {
        Array.Copy(myProbationaryQueue, 0, myProbationaryQueue, 1, myProbationarySize);
        myEntries[myFirstFreeEntry].Key = key;
        myEntries[myFirstFreeEntry].Value = value;
        myEntries[myFirstFreeEntry].Timestamp = DateTime.Now;
        myProbationaryQueue[0] = myFirstFreeEntry;
        myProbationarySize += 1;
        if (myFirstFreeEntry >= myEntriesSize) myEntriesSize += 1;
        myFirstFreeEntry = myEntries[myFirstFreeEntry].NextFree;
      }
      else
      {
        // evict LRU
        var tailEntryIndex = myProbationaryQueue[myProbationarySize - 1];
        // Full: the least recently used slot is overwritten, evicting that entry, and its index
        // moves from the tail to position 0.
        Array.Copy(myProbationaryQueue, 0, myProbationaryQueue, 1, myProbationaryQueue.Length - 1);
        myEntries[tailEntryIndex].Key = key;
        myEntries[tailEntryIndex].Value = value;
        myEntries[tailEntryIndex].Timestamp = DateTime.Now;
        myProbationaryQueue[0] = tailEntryIndex;
      }
    }

    public V GetValue(K key)
    {
      V value;
      return Lookup(key, out value) ? value : CacheMiss(key);
    }

    /// <summary>
    /// Moves position i to the front; e.g. hitting position 2 of [3, 8, 1] gives [1, 3, 8].
    /// </summary>
    private void ProtectedHit(int i)
    {
      // move to MRU to LRU order
      if (i > 0)
      {
        var index0 = myProtectedQueue[i];
        Array.Copy(myProtectedQueue, 0, myProtectedQueue, 1, i);
        myProtectedQueue[0] = index0;
      }
    }

    private void ProbationaryHit(int i)
    {
      if (myProtectedSize < myProtectedQueue.Length)
      {
        // move to MRU of protected
        if (myProtectedSize > 0)
          Array.Copy(myProtectedQueue, 0, myProtectedQueue, 1, myProtectedSize);
        myProtectedQueue[0] = myProbationaryQueue[i];
        myProtectedSize++;

        // remove entry from probationary segment
        if (i < myProbationarySize - 1)
          Array.Copy(myProbationaryQueue, i + 1, myProbationaryQueue, i, myProbationarySize - i - 1);
        myProbationarySize--;
      }
      else
      {
        // exchange the MRU of probationary with the LRU of protected
        var lru = myProtectedQueue[myProtectedQueue.Length - 1];

        // Protected full: the hit entry and the protected tail trade places, e.g. protected [3, 8,
        // 1], probationary [5, 9, 2], hit at 1 gives [9, 3, 8] and [1, 5, 2]; sizes stay the same.
        if (myProtectedQueue.Length > 1)
          Array.Copy(myProtectedQueue, 0, myProtectedQueue, 1, myProtectedQueue.Length - 1);

        myProtectedQueue[0] = myProbationaryQueue[i];

        if (i > 0)
          Array.Copy(myProbationaryQueue, 0, myProbationaryQueue, 1, i);

        myProbationaryQueue[0] = lru;
      }
    }

    /// <summary>
    /// If the producer throws, nothing is stored.
    /// </summary>
    private V CacheMiss(K key)
    {
      var value = myProducer(key);
      Provide(key, value);
      return value;
    }

    /// <summary>
    /// Without a comparer, static object.Equals is used, which also handles null keys.
    /// </summary>
    private bool KeysEqual(K x, K y)
    {
      if (myComparer == null) return Equals(x, y);
      return myComparer.Equals(x, y);
    }

    /// <summary>
    /// Used when no producer is given, so a miss in GetValue throws and values must come through
    /// Provide.
    /// </summary>
    private static V EmptyProducer(K k)
    {
      throw new InvalidOperationException(
        "Cache is initialized without producer. Use Provide method to provide values for the cache.");
    }

    private static readonly Statistics Statistics =
      Statistics.Allocate("Collections.SlruCache.<" + typeof(K).Name + "," + typeof(V).Name + ">");

    /// <summary>
    /// Keeps every entry; constructors pair it with a zero period, so EvictConditionally returns
    /// before calling it.
    /// </summary>
    private static readonly Func<K, V, TimeSpan, bool> EvictNever = (k, v, ts) => false;
  }
}
