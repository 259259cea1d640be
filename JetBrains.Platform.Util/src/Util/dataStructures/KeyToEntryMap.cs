/*
 * Maps keys to ValueRefEntry records in an open-addressing table whose length is a power of two,
 * so a bucket is the hash masked to the length and probing steps by a fixed odd stride. Each
 * slot's state comes from its entry: free slots end a search, while removed slots are skipped but
 * left in place so later chain members stay reachable. Add returns the slot index that
 * GetEntryByIndex, SetByIndex and RemoveByIndex take, and such indices stay valid only until an
 * Add triggers a resize, which rehashes every occupied slot.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util.dataStructures
{
  internal class KeyToEntryMap<TKey>
  {
    /// <summary>
    /// The stride is odd, so with a power-of-two table length it visits every slot before
    /// repeating.
    /// </summary>
    private const int NextBucketShift = 4349;
    private const double LoadFactor = 0.5; // Threshold of filling

    private KeyValuePair<TKey, ValueRefEntry>[] myEntries;
    private int myEntriesCountMask;
    private readonly IEqualityComparer<TKey> myEqualityComparer;
    /// <summary>
    /// Removed slots are counted because they still lengthen probe chains; they add to the load
    /// that decides a resize.
    /// </summary>
    private int myRemovedCount;

    #region Initialization

    /// <param name="capacity"> Approximate value. Take in account it </param>
    /// <param name="equalityComparer"></param>
    internal KeyToEntryMap(int capacity, IEqualityComparer<TKey> equalityComparer)
    {
      myEqualityComparer = equalityComparer;
      InitializeByDesiredCapacity(capacity);
    }

    /// <summary> Initializes storage by desired capacity. Result actual capacity
    /// will be the least power of to cover the desired number of elements</summary>
    /// <param name="desiredCapacity"></param>
    private void InitializeByDesiredCapacity(int desiredCapacity)
    {
      // For capacity 10: 10 / 0.5 = 20, rounded up to the power of two 32, giving mask 31;
      // capacity 0 still gets 2 slots.
      int cap = Math.Max((int) Math.Ceiling(desiredCapacity/LoadFactor), 2);

      int countAlloc = 1;
      for (; countAlloc < cap; countAlloc <<= 1){}

      myEntriesCountMask = countAlloc - 1;
      InitEntries();
    }

    private void InitEntries()
    {
      int countAlloc = myEntriesCountMask + 1;
      // A new array holds default entries, which read as free slots.
      myEntries = new KeyValuePair<TKey, ValueRefEntry>[countAlloc];
      Count = 0;
      myRemovedCount = 0;
    }

    #endregion

    internal int Count { get; private set; }

    #region Inspection

    internal ValueRefEntry this[TKey key]
    {
      get
      {
        int index;
        ValueRefEntry entry;
        if (TryGetValue(key, out entry, out index))
          return entry;

        throw new KeyNotFoundException("Not found key:" + key);
      }
    }

    internal ValueRefEntry GetEntryByIndex(int index)
    {
      // No state check: an index of a free or removed slot returns its marker entry.
      return myEntries[index].Value;
    }

    internal void SetByIndex(int index, ValueRefEntry newEntry)
    {
      // The key is kept; only the entry changes, so the slot stays findable by the same key.
      myEntries[index] = new KeyValuePair<TKey, ValueRefEntry>(myEntries[index].Key, newEntry);
    }

    #endregion

    #region Deletion

    internal void RemoveByIndex(int index)
    {
      // The removed marker stays in the slot as a tombstone, so keys probed past it are still
      // found; the key is reset to its default.
      myEntries[index] = new KeyValuePair<TKey, ValueRefEntry>(default(TKey), ValueRefEntry.RemovedMarker);
      ++myRemovedCount;
      --Count;
    }

    #endregion

    #region Performance-critical functions w inline

    internal bool ContainsKey(TKey key)
    {
      int tmp;
      ValueRefEntry tmp2;
      return TryGetValue(key, out tmp2, out tmp);
    }

    private int GetBucket(TKey key)
    {
      // Masking keeps only the low bits, so negative hashes land in range as well.
      return myEqualityComparer.GetHashCode(key) & myEntriesCountMask;
      // &myEntriesCountMask = %myEntriesCountMask
    }

    private int NextBucket(int prevBucket)
    {
      return (prevBucket + NextBucketShift) & myEntriesCountMask;
      // &myEntriesCountMask = %myEntriesCountMask
    }

    internal bool TryGetValue(TKey key, out ValueRefEntry value, out int index)
    {
      index = GetBucket(key);
      while (true)
      {
        // A free slot ends the search; the loop always ends because the resize rule keeps at least
        // half the slots unoccupied and never removed.
        if ((value = myEntries[index].Value).State == SlotState.Free)
          return false;

        // Removed slots are stepped over without comparing their keys.
        if (value.State == SlotState.Occupied && myEqualityComparer.Equals(myEntries[index].Key, key))
          return true;

        index = NextBucket(index);
      }
    }

    #endregion

    internal void Clear()
    {
      for (int i = 0; i < myEntries.Length; i++)
        myEntries[i] = new KeyValuePair<TKey, ValueRefEntry>(default(TKey), ValueRefEntry.FreeMarker);

      Count = 0;
      myRemovedCount = 0;
    }

    #region Addition

    /// <summary>
    /// Does not look for an existing equal key, so adding a key twice fills two slots.
    /// </summary>
    internal int Add(TKey key, ValueRefEntry entry)
    {
      int bucket = GetBucket(key);
      while (myEntries[bucket].Value.State == SlotState.Occupied)
        bucket = NextBucket(bucket);

      // Reusing a tombstone takes it out of the removed count before the slot is filled.
      if (myEntries[bucket].Value.State == SlotState.Removed)
        --myRemovedCount;

      myEntries[bucket] = new KeyValuePair<TKey, ValueRefEntry>(key, entry);

      Count++;
      // A resize moves every entry, so the new slot of the key is found again by lookup.
      if (ConditionallyResize())
        TryGetValue(key, out entry, out bucket);
      return bucket;
      // After resize involve explicit hashing/lookup to find get it
    }

    private bool ConditionallyResize()
    {
      // For 32 slots the table grows once occupied plus removed slots exceed 16.
      var loadFactor = Count + myRemovedCount;
      if (loadFactor <= LoadFactor * myEntries.Length)
        return false;

      var entries = myEntries;
      // Doubles the table: mask 31 becomes 63.
      myEntriesCountMask = (myEntriesCountMask << 1) + 1;
      InitEntries();

      // Only occupied slots are copied, so tombstones disappear and the removed count, reset by
      // InitEntries, stays 0.
      for (int i = 0; i < entries.Length; i++)
        if (entries[i].Value.State == SlotState.Occupied)
          Add(entries[i].Key, entries[i].Value);
      return true;
    }

    #endregion

    #region Inspection

    internal IEnumerable<TKey> Keys
    {
      get { for (int i = 0; i < myEntries.Length; ++i) if (myEntries[i].Value.State == SlotState.Occupied) yield return myEntries[i].Key; }
    }

    /// <summary>
    /// Pairs each occupied slot's index with its entry, in slot order, for callers that work by
    /// index.
    /// </summary>
    internal KeyValuePair<int, ValueRefEntry>[] IdxToValues()
    {
      var res = new KeyValuePair<int, ValueRefEntry>[Count];
      int idx = 0;
      for (int i = 0; i < myEntries.Length; ++i)
        if (myEntries[i].Value.State == SlotState.Occupied)
          res[idx++] = KeyValuePair.Of(i, myEntries[i].Value);
      return res;
    }

    #endregion
  }
}
