/*
 * Implements a chained hash table over two arrays: buckets in myHashToEntryIndex point into
 * myEntries, and entries sharing a bucket form a doubly linked chain through their index fields.
 * Keys and values sit in WeakHolder wrappers, and a null value is stored as the NullObject
 * sentinel, so a null target means the value was collected. Dead entries are unlinked lazily by
 * lookups, enumeration, ContainsValue and Sweep, and freed slots are reused through a free list
 * threaded via NextEntryIndex. Insert, Remove and Clear bump myVersion, which the enumerators
 * check, while RemoveEntry does not, so enumerators can drop dead entries without invalidating
 * themselves.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util
{
  /// <summary>
  /// WeakToWeakDictionary, as the name hints, is a dictionary with both keys and values weakly
  /// referenced. An entry whose key or value has been collected is removed when it is encountered.
  /// </summary>
  public class WeakToWeakDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, IDisposable
    where TKey : class
    where TValue : class
  {
    /// <summary>
    /// One slot of myEntries. A slot freed by RemoveEntry has HashCode -1, and a never-used slot is
    /// all zeros with unallocated holders, so Allocated tests both fields.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Entry
    {
      private WeakHolder<TKey> myKeyHolder;
      private WeakHolder<object> myValueHolder;
      
      public int HashCode;
      /// <summary>
      /// For a freed slot this same field links the free list, which ends at -1.
      /// </summary>
      public int NextEntryIndex;  // index of the entry for the same hash code, or -1
      /// <summary>
      /// Decoding example: the head of bucket 4 stores -5, and RemoveEntry maps it back with -p -
      /// 1; freed slots hold int.MinValue.
      /// </summary>
      public int PrevEntryIndex;  // (+1 sign inverted) index of the hash code index if no prev entry, or index of the prev entry w/ same hash code

      public TKey Key
      {
        get { return myKeyHolder.Target; }
        // Disposes the old holder before replacing it, so reusing a slot releases the previous
        // key's holder.
        set
        {
          if (myKeyHolder.Allocated)
            myKeyHolder.Dispose();
          myKeyHolder = new WeakHolder<TKey>(value);
        }
      }

      public object Value
      {
        get { return myValueHolder.Target; }
        // Same release-then-replace rule as Key.
        set
        {
          if (myValueHolder.Allocated)
            myValueHolder.Dispose();
          myValueHolder = new WeakHolder<object>(value);
        }
      }

      public bool Allocated { get { return HashCode >= 0 && myKeyHolder.Allocated; } }

      /// <summary>
      /// Called by RemoveEntry and Clear to release both holders of a slot.
      /// </summary>
      public void Dispose()
      {
        myKeyHolder.Dispose();
        myValueHolder.Dispose();
      }
    }

    /// <summary>
    /// Enumerates live pairs in slot order, unlinking dead entries as it passes them; such removals
    /// leave myVersion unchanged, so only Insert, Remove or Clear make MoveNext throw.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto)]
    public struct PairEnumerator : IEnumerator<KeyValuePair<TKey, TValue>>
    {
      private readonly WeakToWeakDictionary<TKey, TValue> myDictionary;
      private readonly int myVersion;
      private int myIndex;
      private KeyValuePair<TKey, TValue> myCurrent;

      internal PairEnumerator(WeakToWeakDictionary<TKey, TValue> dictionary)
      {
        myDictionary = dictionary;
        myVersion = dictionary.myVersion;
        myIndex = 0;
        myCurrent = new KeyValuePair<TKey, TValue>();
      }

      /// <summary>
      /// Key and value are copied into locals before the null test, so once both are non-null they
      /// stay reachable while the pair is built. myIndex is advanced past the returned slot so the
      /// next call resumes after it.
      /// </summary>
      public bool MoveNext()
      {
        if (myVersion != myDictionary.myVersion)
          throw new InvalidOperationException("Collection has been modified");

        Entry[] entries = myDictionary.myEntries;
        for (; myIndex < myDictionary.myEntriesUsed; myIndex++)
        {
          if (entries[myIndex].Allocated)
          {
            TKey key = entries[myIndex].Key;
            object value = entries[myIndex].Value;
            // When GC'd, remove the entry
            if (key != null && value != null)
            {
              myCurrent = new KeyValuePair<TKey, TValue>(key, FixValue(value));
              myIndex++;
              return true;
            }
            myDictionary.RemoveEntry(myIndex);
          }
        }
        // myEntriesUsed + 1 marks the ended state that Current checks; 0 marks not started.
        myIndex = myDictionary.myEntriesUsed + 1;
        myCurrent = new KeyValuePair<TKey, TValue>();
        return false;
      }

      public KeyValuePair<TKey, TValue> Current
      {
        get
        {
          // Both sentinels come from MoveNext: 0 before the first call, myEntriesUsed + 1 after it
          // returns false.
          if (myIndex == 0 || myIndex == myDictionary.myEntriesUsed + 1)
            throw new InvalidOperationException($"Enumeration was not started or already ended");
          return myCurrent;
        }
      }

      public void Dispose()
      {
      }

      object IEnumerator.Current => Current;

      /// <summary>
      /// Restarts from slot 0 but still throws if the dictionary changed after the enumerator was
      /// created.
      /// </summary>
      void IEnumerator.Reset()
      {
        if (myVersion != myDictionary.myVersion)
          throw new InvalidOperationException("Collection has been modified");
        myIndex = 0;
        myCurrent = new KeyValuePair<TKey, TValue>();
      }
    }

    /// <summary>
    /// Lazily created view over the dictionary's keys; it holds no copy, so each enumeration reads
    /// the live table.
    /// </summary>
    public sealed class KeyCollection : IEnumerable<TKey>
    {
      private readonly WeakToWeakDictionary<TKey, TValue> myDictionary;

      public KeyCollection(WeakToWeakDictionary<TKey, TValue> dictionary)
      {
        if (dictionary == null)
          throw new ArgumentNullException(nameof(dictionary));
        myDictionary = dictionary;
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      IEnumerator<TKey> IEnumerable<TKey>.GetEnumerator()
      {
        return GetEnumerator();
      }

      public KeyEnumerator GetEnumerator()
      {
        return new KeyEnumerator(myDictionary);
      }

      [Serializable]
      [StructLayout(LayoutKind.Auto)]
      public struct KeyEnumerator : IEnumerator<TKey>
      {
        private readonly WeakToWeakDictionary<TKey, TValue> myDictionary;
        private readonly int myVersion;
        private int myIndex;
        private TKey myCurrentKey;

        internal KeyEnumerator(WeakToWeakDictionary<TKey, TValue> dictionary)
        {
          myDictionary = dictionary;
          myVersion = dictionary.myVersion;
          myIndex = 0;
          myCurrentKey = default(TKey);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Same walk as PairEnumerator.MoveNext, yielding only the key; here the loop advances
        /// myIndex explicitly after a removal or an unallocated slot.
        /// </summary>
        public bool MoveNext()
        {
          if (myVersion != myDictionary.myVersion)
            throw new InvalidOperationException("Collection has been modified");

          Entry[] entries = myDictionary.myEntries;
          while (myIndex < myDictionary.myEntriesUsed)
          {
            if (entries[myIndex].Allocated)
            {
              TKey key = entries[myIndex].Key;
              object value = entries[myIndex].Value;
              // When GC'd, remove the entry
              if (key != null && value != null)
              {
                myCurrentKey = key;
                myIndex++;
                return true;
              }
              myDictionary.RemoveEntry(myIndex);
            }
            myIndex++;
          }

          myIndex = myDictionary.myEntriesUsed + 1;
          myCurrentKey = default(TKey);
          return false;
        }

        public TKey Current
        {
          get
          {
            if (myIndex == 0 || myIndex == myDictionary.myEntriesUsed + 1)
              throw new InvalidOperationException($"Enumeration was not started or already ended");
            return myCurrentKey;
          }
        }

        object IEnumerator.Current
        {
          get { return Current; }
        }

        void IEnumerator.Reset()
        {
          if (myVersion != myDictionary.myVersion)
            throw new InvalidOperationException("Collection has been modified");
          myIndex = 0;
          myCurrentKey = default(TKey);
        }
      }
    }

    /// <summary>
    /// View over values, built like KeyCollection.
    /// </summary>
    public sealed class ValueCollection : IEnumerable<TValue>
    {
      private readonly WeakToWeakDictionary<TKey, TValue> myDictionary;

      public ValueCollection(WeakToWeakDictionary<TKey, TValue> dictionary)
      {
        if (dictionary == null)
          throw new ArgumentNullException(nameof(dictionary));
        myDictionary = dictionary;
      }

      IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
      {
        return GetEnumerator();
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      public ValueEnumerator GetEnumerator()
      {
        return new ValueEnumerator(myDictionary);
      }

      [Serializable]
      [StructLayout(LayoutKind.Auto)]
      public struct ValueEnumerator : IEnumerator<TValue>
      {
        private readonly WeakToWeakDictionary<TKey, TValue> myDictionary;
        private int myIndex;
        private readonly int myVersion;
        private TValue myCurrentValue;

        internal ValueEnumerator(WeakToWeakDictionary<TKey, TValue> dictionary)
        {
          myDictionary = dictionary;
          myVersion = dictionary.myVersion;
          myIndex = 0;
          myCurrentValue = default(TValue);
        }

        public void Dispose()
        {
        }

        /// <summary>
        /// Yields FixValue of each live value, so a value added as null comes back as null rather
        /// than as the sentinel.
        /// </summary>
        public bool MoveNext()
        {
          if (myVersion != myDictionary.myVersion)
            throw new InvalidOperationException("Collection has been modified");

          Entry[] entries = myDictionary.myEntries;
          while (myIndex < myDictionary.myEntriesUsed)
          {
            if (entries[myIndex].Allocated)
            {
              TKey key = entries[myIndex].Key;
              object value = entries[myIndex].Value;
              // When GC'd, remove the entry
              if (key != null && value != null)
              {
                myCurrentValue = FixValue(value);
                myIndex++;
                return true;
              }
              myDictionary.RemoveEntry(myIndex);
            }
            myIndex++;
          }

          myIndex = myDictionary.myEntriesUsed + 1;
          myCurrentValue = default(TValue);
          return false;
        }

        public TValue Current
        {
          get
          {
            if (myIndex == 0 || myIndex == myDictionary.myEntriesUsed + 1)
              throw new InvalidOperationException($"Enumeration was not started or already ended");
            return myCurrentValue;
          }
        }

        object IEnumerator.Current
        {
          get { return Current; }
        }

        void IEnumerator.Reset()
        {
          if (myVersion != myDictionary.myVersion)
            throw new InvalidOperationException("Collection has been modified");
          myIndex = 0;
          myCurrentValue = default(TValue);
        }
      }
    }


    private static readonly Statistics Statistics = Statistics.Allocate($"Collections.WeakToWeakDictionary.<{typeof(TKey).Name},{typeof(TValue).Name}>");
    /// <summary>
    /// Stored in place of a null value; since a collected value also reads as null, the sentinel
    /// keeps the two cases apart. FixValue maps it back to default.
    /// </summary>
    private static readonly object NullObject = new object();

    private readonly IEqualityComparer<TKey> myComparer;
    /// <summary>
    /// Slots below myEntriesUsed have been handed out; those above are still zeroed.
    /// </summary>
    private Entry[] myEntries;
    /// <summary>
    /// High-water mark of handed-out slots; only Clear lowers it, and freed slots are reused
    /// through the free list instead.
    /// </summary>
    private int myEntriesUsed;
    /// <summary>
    /// Head of the free list of slots released by RemoveEntry, or -1 when it is empty.
    /// </summary>
    private int myFirstFreeIndex;
    private int myFreeCount;
    /// <summary>
    /// Bucket heads, -1 for an empty bucket; null until Initialize runs, which the constructor does
    /// for a positive capacity and Insert does otherwise.
    /// </summary>
    private int[] myHashToEntryIndex;
    private KeyCollection myKeys;
    private ValueCollection myValues;
    /// <summary>
    /// Bumped by Insert, Remove and Clear; enumerators compare it against the value captured at
    /// creation.
    /// </summary>
    private int myVersion;
    
    public WeakToWeakDictionary() : this(0, null)
    {
    }

    public WeakToWeakDictionary(IDictionary<TKey, TValue> dictionary) : this(dictionary, null)
    {
    }

    public WeakToWeakDictionary(IEqualityComparer<TKey> comparer) : this(0, comparer)
    {
    }

    public WeakToWeakDictionary(int capacity) : this(capacity, null)
    {
    }

    /// <summary>
    /// The chained constructor already maps a null dictionary to capacity 0, so the null check here
    /// runs afterwards. Add throws if two source keys are equal under the given comparer.
    /// </summary>
    public WeakToWeakDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
      : this(dictionary != null ? dictionary.Count : 0, comparer)
    {
      if (dictionary == null)
        throw new ArgumentNullException(nameof(dictionary));
      foreach (var keyValuePair in dictionary)
        Add(keyValuePair.Key, keyValuePair.Value);
    }
    
    /// <summary>
    /// With capacity 0 the arrays stay null and are created on the first Insert.
    /// </summary>
    public WeakToWeakDictionary(int capacity, IEqualityComparer<TKey> comparer)
    {
      if (capacity < 0)
        throw new ArgumentOutOfRangeException(nameof(capacity));
      if (capacity > 0)
        Initialize(capacity);
      if (comparer == null)
        comparer = EqualityComparer<TKey>.Default;
      myComparer = comparer;
    }

    public IEqualityComparer<TKey> Comparer
    {
      get { return myComparer; }
    }

    public KeyCollection Keys
    {
      get
      {
        if (myKeys == null)
          myKeys = new KeyCollection(this);
        return myKeys;
      }
    }

    public ValueCollection Values
    {
      get
      {
        if (myValues == null)
          myValues = new ValueCollection(this);
        return myValues;
      }
    }

    /// <summary>
    /// Counts linked slots, which still includes entries whose key or value was collected but not
    /// yet removed; e.g. 10 slots handed out with 3 freed gives 7.
    /// </summary>
    public int Capacity => myEntriesUsed - myFreeCount;

    public void Add(TKey key, TValue value)
    {
      Insert(key, value, true);
    }

    /// <summary>
    /// The myEntriesUsed guard also covers a table never initialized, where the arrays are null.
    /// Holders are disposed before Array.Clear zeroes the slots and the holders with them.
    /// </summary>
    public void Clear()
    {
      if (myEntriesUsed > 0)
      {
        for (int i = 0; i < myHashToEntryIndex.Length; i++)
          myHashToEntryIndex[i] = -1;
        for (int i = 0; i < myEntries.Length; i++)
          if (myEntries[i].Allocated)
            myEntries[i].Dispose();
        Array.Clear(myEntries, 0, myEntries.Length);
        myFirstFreeIndex = -1;
        myEntriesUsed = 0;
        myFreeCount = 0;
        myVersion++;
      }
    }

    public bool ContainsKey(TKey key)
    {
      return FindEntry(key, out var _) >= 0;
    }

    /// <summary>
    /// Linear scan using the default comparer for TValue, unlinking dead entries on the way. A null
    /// argument returns false at once, so a value added as null is not found.
    /// </summary>
    public bool ContainsValue(TValue value)
    {
      if (value == null)
        return false;
      IEqualityComparer<TValue> valueComparer = EqualityComparer<TValue>.Default;
      for (int i = 0; i < myEntriesUsed; i++)
      {
        if (myEntries[i].Allocated)
        {
          TKey key = myEntries[i].Key;
          object entryValue = myEntries[i].Value;
          // When GC'd, remove the entry
          if (key != null && entryValue != null)
          {
            if (valueComparer.Equals(FixValue(entryValue), value))
              return true;
          }
          else
          {
            RemoveEntry(i);
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Masking with int.MaxValue clears the sign bit, so a hash of -5 becomes 2147483643 and the
    /// bucket index is never negative. next is read before the key test because removing an entry
    /// overwrites its NextEntryIndex with the free-list link.
    /// </summary>
    public bool Remove(TKey key)
    {
      if (key == null)
        throw new ArgumentNullException(nameof(key));
      if (myHashToEntryIndex != null)
      {
        int hashCode = myComparer.GetHashCode(key) & int.MaxValue;
        int hashEntryIndex = hashCode % myHashToEntryIndex.Length;
        int next;
        for (int entryIndex = myHashToEntryIndex[hashEntryIndex]; entryIndex >= 0; entryIndex = next)
        {
          var entry = myEntries[entryIndex];
          next = entry.NextEntryIndex;
          if (entry.HashCode == hashCode)
          {
            if (CompareKeyRemoveIfDead(key, entryIndex, out var _))
            {
              RemoveEntry(entryIndex);
              myVersion++;
              return true;
            }
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Getting a missing or collected key throws KeyNotFoundException; setting adds or replaces
    /// without throwing.
    /// </summary>
    public TValue this[TKey key]
    {
      get
      {
        int entryIndex = FindEntry(key, out var value);
        if (entryIndex < 0)
          throw new KeyNotFoundException();
        return value;
      }
      set { Insert(key, value, false); }
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      return FindEntry(key, out value) >= 0;
    }

    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
    {
      return new PairEnumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return new PairEnumerator(this);
    }

    public PairEnumerator GetEnumerator()
    {
      return new PairEnumerator(this);
    }

    /// <summary>
    /// Clear releases every holder, after which the finalizer is no longer needed.
    /// </summary>
    public void Dispose()
    {
      Clear();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Releases holders through Clear if Dispose was never called.
    /// </summary>
    ~WeakToWeakDictionary()
    {
      Clear();
    }

    /// <summary>
    /// Turns the NullObject sentinel back into default(TValue) and casts anything else.
    /// </summary>
    private static TValue FixValue(object value)
    {
      return value == NullObject ? default(TValue) : (TValue)value;
    }

    /// <summary>
    /// Unlinks the slot from its chain: a negative PrevEntryIndex means it is the bucket head, so
    /// the bucket takes its successor; otherwise the predecessor does. E.g. head 7 of bucket 3
    /// (Prev -4) with Next 2 sets bucket 3 to 2 and entries[2].Prev to -4, making 2 the new head.
    /// The slot is then marked free with HashCode -1 and pushed on the free list. myVersion is not
    /// changed; callers that need it bump it.
    /// </summary>
    private void RemoveEntry(int entryIndex)
    {
      Entry entry = myEntries[entryIndex];
      if (entry.PrevEntryIndex < 0)
        myHashToEntryIndex[-entry.PrevEntryIndex - 1] = entry.NextEntryIndex;
      else
        myEntries[entry.PrevEntryIndex].NextEntryIndex = entry.NextEntryIndex;
      if (entry.NextEntryIndex >= 0)
        myEntries[entry.NextEntryIndex].PrevEntryIndex = entry.PrevEntryIndex;

      myEntries[entryIndex].HashCode = -1;
      myEntries[entryIndex].PrevEntryIndex = int.MinValue;
      myEntries[entryIndex].NextEntryIndex = myFirstFreeIndex;
      myEntries[entryIndex].Dispose();

      myFirstFreeIndex = entryIndex;
      myFreeCount++;
    }

    /// <summary>
    /// Precondition: the slot is allocated. If the key or value was collected, the entry is
    /// unlinked and false is returned; otherwise value is set even when the keys differ, and the
    /// comparer decides.
    /// </summary>
    private bool CompareKeyRemoveIfDead(TKey key, int entryIndex, out TValue value)
    {
      if (!myEntries[entryIndex].Allocated)
        throw new InvalidOperationException("Shouldn't compare keys for unallocated entries");
      TKey entryKey = myEntries[entryIndex].Key;
      object entryValue = myEntries[entryIndex].Value;
      if (entryKey == null || entryValue == null)
      {
        RemoveEntry(entryIndex);
        value = default(TValue);
        return false;
      }
      value = FixValue(entryValue);
      return myComparer.Equals(entryKey, key);
    }
    
    /// <summary>
    /// Returns the slot index or -1, with value set only on a hit. Collected entries met in the
    /// chain are unlinked, so a read can shrink the table; next is taken first because that
    /// unlinking reuses NextEntryIndex.
    /// </summary>
    private int FindEntry(TKey key, out TValue value)
    {
      if (key == null)
        throw new ArgumentNullException(nameof(key));
      if (myHashToEntryIndex != null)
      {
        int hashCode = myComparer.GetHashCode(key) & int.MaxValue;
        int hashEntryIndex = hashCode % myHashToEntryIndex.Length;
        for (int entryIndex = myHashToEntryIndex[hashEntryIndex], next; entryIndex >= 0; entryIndex = next)
        {
          next = myEntries[entryIndex].NextEntryIndex;
          if (myEntries[entryIndex].HashCode == hashCode && CompareKeyRemoveIfDead(key, entryIndex, out value))
            return entryIndex;
        }
      }
      value = default(TValue);
      return -1;
    }

    /// <summary>
    /// Bucket and entry arrays get the same prime length, so the entry array fills up when the
    /// table averages one entry per bucket.
    /// </summary>
    private void Initialize(int capacity)
    {
      int prime = PrimeFinder.NextPrime(capacity);
      myHashToEntryIndex = new int[prime];
      for (int i = 0; i < myHashToEntryIndex.Length; i++)
        myHashToEntryIndex[i] = -1;
      myEntries = new Entry[prime];
      myFirstFreeIndex = -1;
    }

    /// <summary>
    /// First searches the chain for an equal live key: with add it throws, otherwise only the value
    /// is replaced and the key holder is kept. Otherwise a slot comes from the free list or the
    /// next unused index, and the arrays grow when both run out.
    /// </summary>
    private void Insert(TKey key, TValue value, bool add)
    {
      if (key == null)
        throw new ArgumentNullException(nameof(key));

      if (myHashToEntryIndex == null)
        Initialize(0);

      int hashCode = myComparer.GetHashCode(key) & int.MaxValue;
      int hashEntryIndex = hashCode % myHashToEntryIndex.Length;
      for (int entryIndex = myHashToEntryIndex[hashEntryIndex], next; entryIndex >= 0; entryIndex = next)
      {
        next = myEntries[entryIndex].NextEntryIndex;
        if (myEntries[entryIndex].HashCode == hashCode && CompareKeyRemoveIfDead(key, entryIndex, out var _))
        {
          if (add)
            throw new ArgumentException("An item with the same key has already been added.");
          myEntries[entryIndex].Value = value ?? (object)NullObject;
          myVersion++;
          return;
        }
      }

      // See if we can sweep the dictionary before reallocating entries array
      if (myEntriesUsed == myEntries.Length && myFreeCount == 0)
        Sweep();

      int entryIndex1;
      if (myFreeCount > 0)
      {
        entryIndex1 = myFirstFreeIndex;
        myFirstFreeIndex = myEntries[entryIndex1].NextEntryIndex;
        myFreeCount--;
      }
      else
      {
        // Resize changes the bucket count, so the bucket index must be computed again; e.g. hash
        // 23 lands in bucket 2 of 7 but in bucket 6 of 17.
        if (myEntriesUsed == myEntries.Length)
        {
          Resize();
          hashEntryIndex = hashCode % myHashToEntryIndex.Length;
        }
        entryIndex1 = myEntriesUsed;
        myEntriesUsed++;
      }
      // The new entry becomes the head of its bucket: Next is the old head, Prev encodes the
      // bucket as -(bucket + 1), and the old head's Prev now points back at the new slot.
      myEntries[entryIndex1].HashCode = hashCode;
      myEntries[entryIndex1].NextEntryIndex = myHashToEntryIndex[hashEntryIndex];
      myEntries[entryIndex1].PrevEntryIndex = -(hashEntryIndex + 1);
      if (myHashToEntryIndex[hashEntryIndex] >= 0)
        myEntries[myHashToEntryIndex[hashEntryIndex]].PrevEntryIndex = entryIndex1;
      myEntries[entryIndex1].Key = key;
      myEntries[entryIndex1].Value = value ?? (object)NullObject;
      myHashToEntryIndex[hashEntryIndex] = entryIndex1;
      myVersion++;
    }

    /// <summary>
    /// Grows both arrays to PrimeFinder.NextPrime of twice myEntriesUsed and rebuilds every chain
    /// from scratch. Insert calls it only when the free list is empty, so every slot below
    /// myEntriesUsed is linked and can be rehashed, dead but unremoved entries included.
    /// </summary>
    private void Resize()
    {
      int prime = PrimeFinder.NextPrime(myEntriesUsed * 2);
      int[] hashToEntryIndex = new int[prime];
      int index;
      for (index = 0; index < hashToEntryIndex.Length; ++index)
        hashToEntryIndex[index] = -1;
      Entry[] entriesCopy = new Entry[prime];
      Array.Copy(myEntries, 0, entriesCopy, 0, myEntriesUsed);
      // Slots are relinked in index order, each pushed on its bucket's head; e.g. slots 1 and 4 in
      // bucket 0 end with bucket 0 at 4, entries[4].Next 1 and entries[1].Prev 4.
      for (int entryIndex = 0; entryIndex < myEntriesUsed; entryIndex++)
      {
        int hashEntryIndex = entriesCopy[entryIndex].HashCode % prime;
        entriesCopy[entryIndex].NextEntryIndex = hashToEntryIndex[hashEntryIndex];
        entriesCopy[entryIndex].PrevEntryIndex = -(hashEntryIndex + 1);
        if (hashToEntryIndex[hashEntryIndex] >= 0)
          entriesCopy[hashToEntryIndex[hashEntryIndex]].PrevEntryIndex = entryIndex;
        hashToEntryIndex[hashEntryIndex] = entryIndex;
      }
      myHashToEntryIndex = hashToEntryIndex;
      myEntries = entriesCopy;
    }
    /// <summary>
    /// Unlinks every entry whose key or value was collected, without bumping myVersion; Insert runs
    /// it before growing so reclaimed slots are used first.
    /// </summary>
    public void Sweep()
    {
      for (int i = 0; i < myEntriesUsed; i++)
      {
        if (myEntries[i].Allocated)
        {
          TKey key = myEntries[i].Key;
          object value = myEntries[i].Value;
          // When GC'd, remove the entry
          if (key == null || value == null)
            RemoveEntry(i);
        }
      }
    }
  }
}
