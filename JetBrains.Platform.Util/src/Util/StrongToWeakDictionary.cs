/*
 * Hash table from strongly held keys to weakly held values: a value can be collected while its key
 * stays. Such dead entries are unlinked lazily by lookups, ContainsValue, Sweep and the
 * enumerators. Entries live in one array, and each bucket in myHashToEntryIndex points to the head
 * of a doubly linked chain threaded through NextEntryIndex and PrevEntryIndex; removed slots go
 * onto a free list that Insert reuses. Null values are stored as the NullObject sentinel, so a
 * null Target means collected. Dispose or the finalizer releases every value holder through Clear.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Runtime.InteropServices;
using JetBrains.DataFlow;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util
{
  public class StrongToWeakDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, IDisposable
    where TValue : class
  {
    private static readonly Statistics Statistics =
      JetBrains.Util.Statistics.Allocate(String.Format("Collections.StrongToWeakDictionary.<{0},{1}>",
                                                       typeof (TKey).Name, typeof (TValue).Name));

    /// <summary>
    /// Sentinel stored in place of a null value. The static field keeps it reachable, so it is not
    /// collected, and FixValue maps it back to null.
    /// </summary>
    private static readonly object NullObject = new object();
    private readonly IEqualityComparer<TKey> myComparer;

    /// <summary>
    /// Slots below myEntriesUsed are either linked into a bucket chain or on the free list; slots
    /// at or above it have never been used.
    /// </summary>
    private Entry[] myEntries;
    private int myEntriesUsed;
    /// <summary>
    /// Head of the free list, chained through NextEntryIndex; -1 when the list is empty.
    /// </summary>
    private int myFirstFreeIndex;
    private int myFreeCount;
    /// <summary>
    /// Bucket heads indexed by hash modulo the array length, -1 for an empty bucket; null until the
    /// first Initialize.
    /// </summary>
    private int[] myHashToEntryIndex;

    private KeyCollection myKeys;
    private ValueCollection myValues;
    /// <summary>
    /// Bumped by inserts, Remove and a non-empty Clear, but not when dead entries are unlinked, so
    /// open enumerators survive lazy cleanup.
    /// </summary>
    private int myVersion;

    public StrongToWeakDictionary() : this(0, null)
    {
    }

    public StrongToWeakDictionary(IDictionary<TKey, TValue> dictionary) : this(dictionary, null)
    {
    }

    public StrongToWeakDictionary(IEqualityComparer<TKey> comparer) : this(0, comparer)
    {
    }

    public StrongToWeakDictionary(int capacity) : this(capacity, null)
    {
    }

    public StrongToWeakDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer) :
      this(dictionary != null ? dictionary.Count : 0, comparer)
    {
      if (dictionary == null)
      {
        throw new ArgumentNullException("dictionary");
      }
      foreach (var pair in dictionary)
      {
        Add(pair.Key, pair.Value);
      }
    }

    /// <summary>
    /// A negative capacity throws, and zero defers allocating the arrays until the first Insert.
    /// </summary>
    public StrongToWeakDictionary(int capacity, IEqualityComparer<TKey> comparer)
    {
      if (capacity < 0)
      {
        throw new ArgumentOutOfRangeException("capacity");
      }
      if (capacity > 0)
      {
        Initialize(capacity);
      }
      if (comparer == null)
      {
        comparer = EqualityComparer<TKey>.Default;
      }
      myComparer = comparer;
    }

    public IEqualityComparer<TKey> Comparer
    {
      get { return myComparer; }
    }

    /// <summary>
    /// Created on first access and cached; the view reads the live dictionary.
    /// </summary>
    public KeyCollection Keys
    {
      get
      {
        if (myKeys == null)
        {
          myKeys = new KeyCollection(this);
        }
        return myKeys;
      }
    }

    public ValueCollection Values
    {
      get
      {
        if (myValues == null)
        {
          myValues = new ValueCollection(this);
        }
        return myValues;
      }
    }

    /// <summary>
    /// Counts occupied slots, including entries whose values were collected but not yet unlinked,
    /// so it can exceed the number of pairs an enumerator yields.
    /// </summary>
    public int Capacity
    {
      get { return myEntriesUsed - myFreeCount; }
    }

    public void Add(TKey key, TValue value)
    {
      Insert(key, value, true);
    }

    /// <summary>
    /// Runs only once slots have been used. It releases each live holder before Array.Clear wipes
    /// the structs, then resets the free list and counters so slot 0 is used next.
    /// </summary>
    public void Clear()
    {
      if (myEntriesUsed > 0)
      {
        for (var i = 0; i < myHashToEntryIndex.Length; i++)
        {
          myHashToEntryIndex[i] = -1;
        }
        for (var j = 0; j < myEntries.Length; j++)
        {
          if (myEntries[j].Allocated)
            myEntries[j].Dispose();
        }
        Array.Clear(myEntries, 0, myEntries.Length);
        myFirstFreeIndex = -1;
        myEntriesUsed = 0;
        myFreeCount = 0;
        myVersion++;
      }
    }

    public bool ContainsKey(TKey key)
    {
      TValue value;
      return FindEntry(key, out value) >= 0;
    }

    /// <summary>
    /// A null argument returns false at once, even for a key that maps to null. The scan unlinks
    /// every dead entry it passes.
    /// </summary>
    public bool ContainsValue(TValue value)
    {
      if (value == null)
      {
        return false;
      }
      var equalityComparer = EqualityComparer<TValue>.Default;
      for (var i = 0; i < myEntriesUsed; i++)
      {
        if (myEntries[i].Allocated)
        {
          var entryValue = myEntries[i].Value;
          if (entryValue != null)
          {
            if (equalityComparer.Equals(FixValue(entryValue), value))
            {
              return true;
            }
          }
          else
            RemoveEntry(i);
        }
      }
      return false;
    }

    /// <summary>
    /// The next index is read before the comparison because CompareKeyRemoveIfDead can unlink the
    /// current entry and overwrite its NextEntryIndex with the free-list head.
    /// </summary>
    public bool Remove(TKey key)
    {
      if (key == null)
      {
        throw new ArgumentNullException("key");
      }
      if (myHashToEntryIndex != null)
      {
        // Masking the sign bit keeps the hash non-negative, so the bucket index is valid and
        // HashCode >= 0 can mark a live slot; e.g. -5 & int.MaxValue is 2147483643.
        var hashCode = myComparer.GetHashCode(key) & int.MaxValue;
        var hashIndex = hashCode%myHashToEntryIndex.Length;
        int nextContextIndex;
        for (var entryIndex = myHashToEntryIndex[hashIndex]; entryIndex >= 0; entryIndex = nextContextIndex)
        {
          var entry = myEntries[entryIndex];
          nextContextIndex = entry.NextEntryIndex;
          TValue dummy;
          if (entry.HashCode == hashCode && CompareKeyRemoveIfDead(key, entryIndex, out dummy))
          {
            RemoveEntry(entryIndex);
            myVersion++;
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// The getter throws KeyNotFoundException both for absent keys and for keys whose value was
    /// collected. The setter replaces the value or adds the key.
    /// </summary>
    public TValue this[TKey key]
    {
      get
      {
        TValue value;
        var index = FindEntry(key, out value);
        if (index < 0)
        {
          throw new KeyNotFoundException();
        }
        return value;
      }
      set { Insert(key, value, false); }
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      return FindEntry(key, out value) >= 0;
    }

    #region IEnumerable<KeyValuePair<TKey,TValue>> Members

    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
    {
      return new PairEnumerator(this);
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
      return new PairEnumerator(this);
    }

    #endregion

    public PairEnumerator GetEnumerator()
    {
      return new PairEnumerator(this);
    }

    #region IDisposable Members

    public void Dispose()
    {
      Clear();
      GC.SuppressFinalize(this);
    }

    /// <summary>
    /// Reached only when Dispose was not called. It still releases the holders and logs the missed
    /// dispose under the same name as the statistics counter.
    /// </summary>
    ~StrongToWeakDictionary()
    {
      Clear();
      Disposable.FinallyException.LogMissedDispose(String.Format("Collections.StrongToWeakDictionary.<{0},{1}>", typeof (TKey).Name, typeof (TValue).Name));
    }

    #endregion

    private static TValue FixValue(object value)
    {
      return object.ReferenceEquals(value, NullObject) ? null : (TValue) value;
    }

    /// <summary>
    /// Unlinks a slot from its chain and pushes it on the free list. A negative PrevEntryIndex
    /// encodes the bucket whose head this slot is: bucket 4 is stored as -5 and recovered by -(-5)
    /// - 1 = 4. Setting HashCode to -1 makes Allocated false, and disposing the holder releases the
    /// value.
    /// </summary>
    private void RemoveEntry(int entryIndex)
    {
      var entry = myEntries[entryIndex];
      if (entry.PrevEntryIndex < 0)
      {
        myHashToEntryIndex[-entry.PrevEntryIndex - 1] = entry.NextEntryIndex;
      }
      else
      {
        myEntries[entry.PrevEntryIndex].NextEntryIndex = entry.NextEntryIndex;
      }
      if (entry.NextEntryIndex >= 0)
      {
        myEntries[entry.NextEntryIndex].PrevEntryIndex = entry.PrevEntryIndex;
      }
      myEntries[entryIndex].HashCode = -1;
      myEntries[entryIndex].PrevEntryIndex = int.MinValue;
      myEntries[entryIndex].NextEntryIndex = myFirstFreeIndex;
      myEntries[entryIndex].Dispose();
      myFirstFreeIndex = entryIndex;
      myFreeCount++;
    }

    /// <summary>
    /// Throws for freed slots. If the value was collected, it unlinks the slot and reports no
    /// match. Otherwise it outputs the value, with the sentinel turned back to null, and compares
    /// keys with myComparer.
    /// </summary>
    private bool CompareKeyRemoveIfDead(TKey key, int entryIndex, out TValue value)
    {
      if (!myEntries[entryIndex].Allocated)
        throw new InvalidOperationException("Shouldn't compare keys for unallocated entries");

      var entryValue = myEntries[entryIndex].Value;
      if (entryValue == null)
      {
        RemoveEntry(entryIndex);
        value = null;
        return false;
      }
      value = FixValue(entryValue);
      return myComparer.Equals(myEntries[entryIndex].Key, key);
    }

    /// <summary>
    /// Returns the slot index, or -1 with a null value on a miss. Reading the next index first lets
    /// the walk continue after a dead entry is unlinked.
    /// </summary>
    private int FindEntry(TKey key, out TValue value)
    {
      if (key == null)
      {
        throw new ArgumentNullException("key");
      }
      if (myHashToEntryIndex != null)
      {
        var hashCode = myComparer.GetHashCode(key) & int.MaxValue;
        var hashIndex = hashCode%myHashToEntryIndex.Length;
        int nextEntryIndex;
        for (var entryIndex = myHashToEntryIndex[hashIndex]; entryIndex >= 0; entryIndex = nextEntryIndex)
        {
          nextEntryIndex = myEntries[entryIndex].NextEntryIndex;
          if (myEntries[entryIndex].HashCode == hashCode &&
              CompareKeyRemoveIfDead(key, entryIndex, out value))
            return entryIndex;
        }
      }
      value = null;
      return -1;
    }

    /// <summary>
    /// Both arrays get the prime length from PrimeFinder, so the bucket count equals the entry
    /// capacity.
    /// </summary>
    private void Initialize(int capacity)
    {
      var primeLength = PrimeFinder.NextPrime(capacity);
      myHashToEntryIndex = new int[primeLength];
      for (var i = 0; i < myHashToEntryIndex.Length; i++)
      {
        myHashToEntryIndex[i] = -1;
      }
      myEntries = new Entry[primeLength];
      myFirstFreeIndex = -1;
    }

    /// <summary>
    /// With add set, an existing live key throws. Without it, the value is replaced and the
    /// Entry.Value setter releases the old holder.
    /// </summary>
    private void Insert(TKey key, TValue value, bool add)
    {
      if (key == null)
      {
        throw new ArgumentNullException("key");
      }
      if (myHashToEntryIndex == null)
      {
        Initialize(0);
      }
      var hashCode = myComparer.GetHashCode(key) & int.MaxValue;
      var hashIndex = hashCode%myHashToEntryIndex.Length;
      int nextContextIndex;
      for (var contextIndex = myHashToEntryIndex[hashIndex]; contextIndex >= 0; contextIndex = nextContextIndex)
      {
        nextContextIndex = myEntries[contextIndex].NextEntryIndex;
        TValue dummy;
        if (myEntries[contextIndex].HashCode == hashCode && CompareKeyRemoveIfDead(key, contextIndex, out dummy))
        {
          if (add)
          {
            throw new ArgumentException("An item with the same key has already been added.");
          }
          myEntries[contextIndex].Value = value ?? NullObject;
          myVersion++;
          return;
        }
      }
      // When every slot is in use, dead entries are swept first so their slots can be reused
      // before the arrays grow.
      if ((myEntriesUsed == myEntries.Length) && (myFreeCount == 0))
        Sweep();
      int index;
      if (myFreeCount > 0)
      {
        index = myFirstFreeIndex;
        myFirstFreeIndex = myEntries[index].NextEntryIndex;
        myFreeCount--;
      }
      else
      {
        // Resize changes the bucket count, so the bucket index must be recomputed: hash 17 falls
        // in bucket 3 of 7 but in bucket 6 of 11.
        if (myEntriesUsed == myEntries.Length)
        {
          Resize();
          hashIndex = hashCode%myHashToEntryIndex.Length;
        }
        index = myEntriesUsed;
        myEntriesUsed++;
      }
      myEntries[index].HashCode = hashCode;
      // The new entry becomes the bucket head. It points to the old head and stores its own bucket
      // as -(bucket + 1), and the old head's PrevEntryIndex now points back to it.
      myEntries[index].NextEntryIndex = myHashToEntryIndex[hashIndex];
      myEntries[index].PrevEntryIndex = -(hashIndex + 1);
      if (myHashToEntryIndex[hashIndex] >= 0)
      {
        myEntries[myHashToEntryIndex[hashIndex]].PrevEntryIndex = index;
      }
      myEntries[index].Key = key;
      myEntries[index].Value = value ?? NullObject;
      myHashToEntryIndex[hashIndex] = index;
      myVersion++;
    }

    /// <summary>
    /// Reached only with an empty free list, so every slot below myEntriesUsed is linked and can be
    /// rehashed from its stored HashCode. Chains are rebuilt from scratch in the larger arrays.
    /// </summary>
    private void Resize()
    {
      var primeLength = PrimeFinder.NextPrime(myEntriesUsed*2);
      var newHashToValueIndex = new int[primeLength];
      for (var i = 0; i < newHashToValueIndex.Length; i++)
      {
        newHashToValueIndex[i] = -1;
      }
      var newEntries = new Entry[primeLength];
      Array.Copy(myEntries, 0, newEntries, 0, myEntriesUsed);
      for (var i = 0; i < myEntriesUsed; i++)
      {
        var newHashIndex = newEntries[i].HashCode%primeLength;
        newEntries[i].NextEntryIndex = newHashToValueIndex[newHashIndex];
        newEntries[i].PrevEntryIndex = -(newHashIndex + 1);
        if (newHashToValueIndex[newHashIndex] >= 0)
        {
          newEntries[newHashToValueIndex[newHashIndex]].PrevEntryIndex = i;
        }
        newHashToValueIndex[newHashIndex] = i;
      }
      myHashToEntryIndex = newHashToValueIndex;
      myEntries = newEntries;
    }

    /// <summary>
    /// Callers can use this to reclaim slots of collected values early. Unlinked slots go to the
    /// free list, but the arrays never shrink.
    /// </summary>
    public void Sweep()
    {
      for (int i = 0; i < myEntriesUsed; i++)
      {
        if (myEntries[i].Allocated && (myEntries[i].Value == null))
          RemoveEntry(i);
      }
    }

    /// <summary>
    /// A slot is live when HashCode &gt;= 0 and its holder is allocated; freed slots carry -1.
    /// </summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Entry
    {
      public TKey Key;
      private WeakHolder<object> myValueHolder;
      public int HashCode;
      public int NextEntryIndex;
      public int PrevEntryIndex;

      public object Value
      {
        get { return myValueHolder.Target; }
        // Disposes any previous holder before wrapping the new value, so overwriting releases the
        // old holder.
        set
        {
          if (myValueHolder.Allocated)
            myValueHolder.Dispose();

          myValueHolder = new WeakHolder<object>(value);
        }
      }

      public bool Allocated
      {
        get { return HashCode >= 0 && myValueHolder.Allocated; }
      }

      public void Dispose()
      {
        myValueHolder.Dispose();
      }
    }

    /// <summary>
    /// Walks slots in index order, which is not insertion order once freed slots are reused. Dead
    /// entries met on the way are unlinked without changing myVersion. At the end myIndex is set to
    /// myEntriesUsed + 1; Current treats that value, or 0, as a walk that has finished or not
    /// started.
    /// </summary>
    [Serializable, StructLayout(LayoutKind.Auto)]
    public struct PairEnumerator : IEnumerator<KeyValuePair<TKey, TValue>>
    {
      private readonly StrongToWeakDictionary<TKey, TValue> myDictionary;
      private readonly int myVersion;
      private int myIndex;
      private KeyValuePair<TKey, TValue> myCurrent;

      internal PairEnumerator(StrongToWeakDictionary<TKey, TValue> dictionary)
      {
        myDictionary = dictionary;
        myVersion = dictionary.myVersion;
        myIndex = 0;
        myCurrent = new KeyValuePair<TKey, TValue>();
      }

      public bool MoveNext()
      {
        if (myVersion != myDictionary.myVersion)
        {
          throw new InvalidOperationException("Collection has been modified");
        }
        var entries = myDictionary.myEntries;
        while (myIndex < myDictionary.myEntriesUsed)
        {
          if (entries[myIndex].Allocated)
          {
            var entryValue = entries[myIndex].Value;
            if (entryValue != null)
            {
              myCurrent = new KeyValuePair<TKey, TValue>(entries[myIndex].Key, FixValue(entryValue));
              myIndex++;
              return true;
            }
            myDictionary.RemoveEntry(myIndex);
          }
          myIndex++;
        }
        myIndex = myDictionary.myEntriesUsed + 1;
        myCurrent = new KeyValuePair<TKey, TValue>();
        return false;
      }

      public KeyValuePair<TKey, TValue> Current
      {
        get
        {
          if (myIndex == 0 || (myIndex == myDictionary.myEntriesUsed + 1))
          {
            throw new InvalidOperationException("Enumeration was not started or already ended");
          }
          return myCurrent;
        }
      }

      public void Dispose()
      {
      }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      /// <summary>
      /// Allowed only while the version still matches; it restarts from slot 0.
      /// </summary>
      void IEnumerator.Reset()
      {
        if (myVersion != myDictionary.myVersion)
        {
          throw new InvalidOperationException("Collection has been modified");
        }
        myIndex = 0;
        myCurrent = new KeyValuePair<TKey, TValue>();
      }
    }

    /// <summary>
    /// Live view whose enumerator follows the same walk as PairEnumerator, yielding only keys whose
    /// values are still alive.
    /// </summary>
    public sealed class KeyCollection : IEnumerable<TKey>
    {
      private readonly StrongToWeakDictionary<TKey, TValue> myDictionary;

      public KeyCollection(StrongToWeakDictionary<TKey, TValue> dictionary)
      {
        if (dictionary == null)
        {
          throw new ArgumentNullException("dictionary");
        }
        myDictionary = dictionary;
      }

      #region IEnumerable Members

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      #endregion
      #region IEnumerable<TKey> Members

      IEnumerator<TKey> IEnumerable<TKey>.GetEnumerator()
      {
        return GetEnumerator();
      }

      #endregion

      public KeyEnumerator GetEnumerator()
      {
        return new KeyEnumerator(myDictionary);
      }

      [Serializable, StructLayout(LayoutKind.Auto)]
      public struct KeyEnumerator : IEnumerator<TKey>
      {
        private readonly StrongToWeakDictionary<TKey, TValue> myDictionary;
        private readonly int myVersion;
        private int myIndex;
        private TKey myCurrentKey;

        internal KeyEnumerator(StrongToWeakDictionary<TKey, TValue> dictionary)
        {
          myDictionary = dictionary;
          myVersion = dictionary.myVersion;
          myIndex = 0;
          myCurrentKey = default(TKey);
        }

        #region IEnumerator Members

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
          if (myVersion != myDictionary.myVersion)
          {
            throw new InvalidOperationException("Collection has been modified");
          }
          var entries = myDictionary.myEntries;
          while (myIndex < myDictionary.myEntriesUsed)
          {
            if (entries[myIndex].Allocated)
            {
              var entryValue = entries[myIndex].Value;
              if (entryValue != null)
              {
                myCurrentKey = entries[myIndex].Key;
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
            if (myIndex == 0 || (myIndex == myDictionary.myEntriesUsed + 1))
            {
              throw new InvalidOperationException("Enumeration was not started or already ended");
            }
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
          {
            throw new InvalidOperationException("Collection has been modified");
          }
          myIndex = 0;
          myCurrentKey = default(TKey);
        }

        #endregion
      }
    }

    /// <summary>
    /// Same walk as PairEnumerator, yielding values with the null sentinel mapped back to null.
    /// </summary>
    public sealed class ValueCollection : IEnumerable<TValue>
    {
      private readonly StrongToWeakDictionary<TKey, TValue> myDictionary;

      public ValueCollection(StrongToWeakDictionary<TKey, TValue> dictionary)
      {
        if (dictionary == null)
        {
          throw new ArgumentNullException("dictionary");
        }
        myDictionary = dictionary;
      }

      #region IEnumerable<TValue> Members

      IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
      {
        return GetEnumerator();
      }

      #endregion
      #region IEnumerable Members

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      #endregion

      public ValueEnumerator GetEnumerator()
      {
        return new ValueEnumerator(myDictionary);
      }

      [Serializable, StructLayout(LayoutKind.Auto)]
      public struct ValueEnumerator : IEnumerator<TValue>
      {
        private readonly StrongToWeakDictionary<TKey, TValue> myDictionary;
        private int myIndex;
        private readonly int myVersion;
        private TValue myCurrentValue;

        internal ValueEnumerator(StrongToWeakDictionary<TKey, TValue> dictionary)
        {
          myDictionary = dictionary;
          myVersion = dictionary.myVersion;
          myIndex = 0;
          myCurrentValue = null;
        }

        #region IEnumerator Members

        public void Dispose()
        {
        }

        public bool MoveNext()
        {
          if (myVersion != myDictionary.myVersion)
          {
            throw new InvalidOperationException("Collection has been modified");
          }
          var entries = myDictionary.myEntries;
          while (myIndex < myDictionary.myEntriesUsed)
          {
            if (entries[myIndex].Allocated)
            {
              var entryValue = entries[myIndex].Value;
              if (entryValue != null)
              {
                myCurrentValue = FixValue(entryValue);
                myIndex++;
                return true;
              }
              myDictionary.RemoveEntry(myIndex);
            }
            myIndex++;
          }
          myIndex = myDictionary.myEntriesUsed + 1;
          myCurrentValue = null;
          return false;
        }

        public TValue Current
        {
          get
          {
            if (myIndex == 0 || (myIndex == myDictionary.myEntriesUsed + 1))
            {
              throw new InvalidOperationException("Enumeration was not started or already ended");
            }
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
          {
            throw new InvalidOperationException("Collection has been modified");
          }
          myIndex = 0;
          myCurrentValue = null;
        }

        #endregion
      }
    }
  }
}
