/*
 * Stores key/value pairs in a chained hash table whose entries live in one array of structs. Each
 * bucket holds the index of the first entry in its chain. Insert, GetEntryIndex and Remove mask
 * the comparer's hash to a nonnegative value and take it modulo the bucket count. Chains are
 * doubly linked through entry indices, so RemoveEntry unlinks a slot in constant time and pushes
 * it onto a free list that Insert reuses before growing. CopyTo, ContainsValue and the three
 * enumerators scan the slots below myEntriesUsed and skip the free ones. Every mutation increments
 * myVersion, and enumerators throw once it differs from the value they captured.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util.Collections
{
  /// <summary>
  /// <see cref="HashMap{TKey,TValue}"/> represents a collection of key/values pairs.
  /// Hash values clashes are resolved with doubly linked lists of entries
  /// </summary>
  [System.Serializable]
  public class HashMap<TKey, TValue> : IDictionary<TKey, TValue> {
    /// <summary>
    /// Entry slots in insertion or reuse order. Slots at or above myEntriesUsed have never been
    /// written since the last Clear or Resize. Freed slots below it have HashCode -1 and are
    /// chained through NextEntryIndex.
    /// </summary>
    private HashMap<TKey, TValue>.Entry[] myEntries;
    /// <summary>
    /// Bucket heads, each an index into myEntries or -1 for an empty chain. Initialize and Resize
    /// always give it the same prime length as myEntries.
    /// </summary>
    private int[] myHashToEntryIndex;
    /// <summary>
    /// High-water mark of slots ever handed out; removal does not lower it, only Clear resets it.
    /// </summary>
    private int myEntriesUsed;
    /// <summary>
    /// Head of the free-slot list, threaded through NextEntryIndex of freed entries; -1 when empty.
    /// </summary>
    private int myFirstFreeIndex;
    private int myFreeCount;
    private readonly IEqualityComparer<TKey> myComparer;
    [System.NonSerialized]
    private HashMap<TKey, TValue>.KeyCollection myKeys;
    [System.NonSerialized]
    private HashMap<TKey, TValue>.ValueCollection myValues;
    /// <summary>
    /// Bumped by every add, overwrite, removal and non-empty Clear, so enumerators can detect
    /// changes made during iteration.
    /// </summary>
    private int myVersion;

    public HashMap() : this(0, null) {
    }

    public HashMap(IDictionary<TKey, TValue> dictionary) : this(dictionary, null) {
    }

    public HashMap(IEqualityComparer<TKey> comparer) : this(0, comparer) {
    }

    public HashMap(int capacity) : this(capacity, null) {
    }
		
	/// <summary>
	/// The capacity expression tolerates null so that the chained constructor runs first, and the
	/// null check below can then throw. A source that holds keys equal under the given comparer
	/// makes Add throw ArgumentException.
	/// </summary>
	public HashMap(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
      : this(dictionary != null ? dictionary.Count : 0, comparer) {
      if (dictionary == null) {
        throw new ArgumentNullException("dictionary");
      }
      foreach (var pair in dictionary) {
        Add(pair.Key, pair.Value);
      }
    }

    /// <summary>
    /// A capacity of 0 leaves both arrays null until the first Insert, which makes every lookup
    /// return "not found" cheaply.
    /// </summary>
    public HashMap(int capacity, IEqualityComparer<TKey> comparer) {
      if (capacity < 0) {
        throw new ArgumentOutOfRangeException("capacity");
      }
      if (capacity > 0) {
        Initialize(capacity);
      }
      if (comparer == null) {
        comparer = EqualityComparer<TKey>.Default;
      }
      myComparer = comparer;
    }

    public IEqualityComparer<TKey> Comparer {
      get { return myComparer; }
    }

    ICollection<TKey> IDictionary<TKey, TValue>.Keys {
      get { return Keys; }
    }

    ICollection<TValue> IDictionary<TKey, TValue>.Values {
      get { return Values; }
    }

    /// <summary>
    /// Created on first access and cached, so every call returns the same live view over this map,
    /// not a copy.
    /// </summary>
    public HashMap<TKey, TValue>.KeyCollection Keys {
      get {
        return (myKeys ?? (myKeys = new HashMap<TKey, TValue>.KeyCollection(this)));
      }
    }

    public HashMap<TKey, TValue>.ValueCollection Values {
      get {
        return (myValues ?? (myValues = new HashMap<TKey, TValue>.ValueCollection(this)));
      }
    }

    /// <summary>
    /// Slots handed out minus slots sitting on the free list; for example, 5 used and 2 freed gives
    /// 3.
    /// </summary>
    public int Count {
      get { return (myEntriesUsed - myFreeCount); }
    }

    public void Add(TKey key, TValue value) {
      Insert(key, value, add: true);
    }

    public bool Remove(TKey key) {
      if (key == null) {
        throw new ArgumentNullException("key");
      }
      if (myHashToEntryIndex != null) {
        // The mask clears the sign bit so the modulo yields a valid bucket, and it keeps live
        // hashes distinct from the -1 free marker. For example, a hash of -5 becomes 2147483643.
        int hashCode = myComparer.GetHashCode(key) & 0x7fffffff;
        int bucket = hashCode % myHashToEntryIndex.Length;
        int entryIndex = myHashToEntryIndex[bucket];
        int steps = 0;
        while (entryIndex >= 0) {
          Entry entry = myEntries[entryIndex];
          // Read before any removal, because RemoveEntry overwrites NextEntryIndex with the
          // free-list link.
          int nextIndex = entry.NextEntryIndex;
          if ((entry.HashCode == hashCode) && CompareKey(key, entryIndex)) {
            RemoveEntry(entryIndex);
            myVersion++;
            return true;
          }
          entryIndex = nextIndex;
          steps++;
        }
      }
      return false;
    }

    public void Clear() {
      // Skipped when nothing was ever added, which also covers the case where both arrays are
      // still null.
      if (myEntriesUsed != 0) {
        for (int i = 0; i < myHashToEntryIndex.Length; i++) {
          myHashToEntryIndex[i] = -1;
        }
        // Zeroing releases the key and value references; slots left with HashCode 0 are never
        // read, because myEntriesUsed drops to 0.
        Array.Clear(myEntries, 0, myEntries.Length);
        myFirstFreeIndex = -1;
        myEntriesUsed = 0;
        myFreeCount = 0;
        myVersion++;
      }
    }

    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item) {
      Add(item.Key, item.Value);
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item) {
      int entryIndex = GetEntryIndex(item.Key);
      if (entryIndex == -1) {
        return false;
      }
      // Keys match through the map's comparer, but values use the default comparer for TValue.
      return EqualityComparer<TValue>.Default.Equals(myEntries[entryIndex].Value, item.Value);
    }

    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
      // Only the space is checked; live pairs are then copied in slot order, which is the same
      // order the enumerator yields.
      if (array.Length < arrayIndex + Count)
        throw new ArgumentOutOfRangeException("array", "Array length is not large enough to store requested data");

      var destindex = arrayIndex;
      for (int i = 0; i < myEntriesUsed; i++) {
        if (myEntries[i].HashCode >= 0) {
          array[destindex++] = new KeyValuePair<TKey, TValue>(myEntries[i].Key, myEntries[i].Value);
        }
      }
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item) {
      int entryIndex = GetEntryIndex(item.Key);
      if (entryIndex == -1) {
        return false;
      }
      if (!EqualityComparer<TValue>.Default.Equals(myEntries[entryIndex].Value, item.Value)) {
        return false;
      }
      RemoveEntry(entryIndex);
      myVersion++;
      return true;
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly {
      get { return false; }
    }

    public bool ContainsKey(TKey key) {
      return (GetEntryIndex(key) >= 0);
    }

    public bool ContainsValue(TValue value) {
      // Null is matched with a direct null test instead of the value comparer; both loops skip
      // freed slots by their negative hash.
      if (value == null) {
        for (int i = 0; i < myEntriesUsed; i++) {
          if (myEntries[i].HashCode >= 0 && myEntries[i].Value == null) {
            return true;
          }
        }
        return false;
      }
      IEqualityComparer<TValue> comparer = EqualityComparer<TValue>.Default;
      for (int j = 0; j < myEntriesUsed; j++) {
        if ((myEntries[j].HashCode >= 0) && comparer.Equals(myEntries[j].Value, value)) {
          return true;
        }
      }
      return false;
    }

    public TValue this[TKey key] {
      get {
        int index = GetEntryIndex(key);
        if (index < 0) {
          throw new KeyNotFoundException();
        }
        return myEntries[index].Value;
      }
      // Adds the key if absent, otherwise replaces the value; either way the version changes and
      // open enumerators become invalid.
      set { Insert(key, value, false); }
    }

    public bool IsEmpty() {
      return Count == 0;
    }

    public bool TryGetValue(TKey key, out TValue value) {
      if (key == null) {
        throw new ArgumentNullException("key");
      }
      int entryIndex = GetEntryIndex(key);
      if (entryIndex >= 0) {
        value = myEntries[entryIndex].Value;
        return true;
      }
      value = (default(TValue));
      return false;
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Entry {
      public int HashCode;
      public int NextEntryIndex;
      public int PrevEntryIndex;
      public TValue Value;
      public TKey Key;
    }

    [System.Serializable]
    [StructLayout(LayoutKind.Auto)]
    public struct PairEnumerator : IEnumerator<KeyValuePair<TKey, TValue>>, IEnumerator {
      private readonly HashMap<TKey, TValue> myDictionary;
      private readonly int myVersion;
      private int myIndex;
      private KeyValuePair<TKey, TValue> myCurrent;

      internal PairEnumerator(HashMap<TKey, TValue> dictionary) {
        myDictionary = dictionary;
        myVersion = dictionary.myVersion;
        myIndex = 0;
        // An index of 0 means "not started" and myEntriesUsed + 1 means "ended", the two states
        // that Current rejects.
        myCurrent = new KeyValuePair<TKey, TValue>();
      }

      public bool MoveNext() {
        if (myVersion != myDictionary.myVersion) {
          throw new InvalidOperationException("Collection has been modified");
        }
        Entry[] entries = myDictionary.myEntries;
        // Compares against the map's live high-water mark. A never-initialized map has
        // myEntriesUsed 0, so the null entries array is not touched.
        while (myIndex < myDictionary.myEntriesUsed) {
          if (entries[myIndex].HashCode != -1) {
            myCurrent = new KeyValuePair<TKey, TValue>(entries[myIndex].Key, entries[myIndex].Value);
            // myIndex now points past the returned slot, so the next call resumes the scan from
            // there.
            myIndex++;
            return true;
          }
          myIndex++;
        }
        // Marks the ended state explicitly, because after the last live slot myIndex may equal
        // only myEntriesUsed, which Current would still accept.
        myIndex = myDictionary.myEntriesUsed + 1;
        myCurrent = new KeyValuePair<TKey, TValue>();
        return false;
      }

      public KeyValuePair<TKey, TValue> Current {
        get {
          if (myIndex == 0 || myIndex == myDictionary.myEntriesUsed + 1) {
            throw new InvalidOperationException("Enumeration was not started or already ended");
          }
          return myCurrent;
        }
      }

      public void Dispose() {
      }

      object IEnumerator.Current {
        get { return Current; }
      }

      void IEnumerator.Reset() {
        if (myVersion != myDictionary.myVersion) {
          throw new InvalidOperationException("Collection has been modified");
        }
        myIndex = 0;
        myCurrent = new KeyValuePair<TKey, TValue>();
      }
    }

    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator() {
      return new PairEnumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return new PairEnumerator(this);
    }

    public PairEnumerator GetEnumerator() {
      return new PairEnumerator(this);
    }

    /// <summary>
    /// A read-only view that reads the owning map's arrays directly. It reflects later changes to
    /// the map, and its mutating members throw.
    /// </summary>
    public sealed class KeyCollection : ICollection<TKey>, IEnumerable<TKey>, IEnumerable {
      private readonly HashMap<TKey, TValue> myDictionary;

      public KeyCollection(HashMap<TKey, TValue> dictionary) {
        if (dictionary == null) {
          throw new ArgumentNullException("dictionary");
        }
        myDictionary = dictionary;
      }

      IEnumerator<TKey> IEnumerable<TKey>.GetEnumerator() {
        return new KeyEnumerator(myDictionary);
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return new KeyEnumerator(myDictionary);
      }

      public KeyEnumerator GetEnumerator() {
        return new KeyEnumerator(myDictionary);
      }

      void ICollection<TKey>.Add(TKey item) {
        throw new CollectionReadOnlyException();
      }

      void ICollection<TKey>.Clear() {
        throw new CollectionReadOnlyException();
      }

      bool ICollection<TKey>.Contains(TKey item) {
        return myDictionary.ContainsKey(item);
      }

      /// <summary>
      /// Writes live keys in slot order; the check counts only live entries, not myEntriesUsed.
      /// </summary>
      public void CopyTo(TKey[] array, int arrayIndex) {
        if (array.Length < arrayIndex + Count)
          throw new ArgumentOutOfRangeException("array", "Array length is not large enough to store requested data");
        var destindex = arrayIndex;
        for (int i = 0; i < myDictionary.myEntriesUsed; i++) {
          if (myDictionary.myEntries[i].HashCode >= 0) {
            array[destindex++] = myDictionary.myEntries[i].Key;
          }
        }
      }

      bool ICollection<TKey>.Remove(TKey item) {
        throw new CollectionReadOnlyException();
      }

      public int Count {
        get { return myDictionary.Count; }
      }

      bool ICollection<TKey>.IsReadOnly {
        get { return true; }
      }

      [System.Serializable]
      [StructLayout(LayoutKind.Auto)]
      public struct KeyEnumerator : IEnumerator<TKey> {
        private readonly HashMap<TKey, TValue> myDictionary;
        private int myIndex;
        private readonly int myVersion;
        private TKey myCurrentKey;

        internal KeyEnumerator(HashMap<TKey, TValue> dictionary) {
          myDictionary = dictionary;
          myVersion = dictionary.myVersion;
          myIndex = 0;
          myCurrentKey = default(TKey);
        }

        public void Dispose() {
        }

        /// <summary>
        /// Same scan as PairEnumerator.MoveNext, yielding only the key of each live slot.
        /// </summary>
        public bool MoveNext() {
          if (myVersion != myDictionary.myVersion) {
            throw new InvalidOperationException("Collection has been modified");
          }
          Entry[] entries = myDictionary.myEntries;
          while (myIndex < myDictionary.myEntriesUsed) {
            if (entries[myIndex].HashCode != -1) {
              myCurrentKey = entries[myIndex].Key;
              myIndex++;
              return true;
            }
            myIndex++;
          }
          myIndex = myDictionary.myEntriesUsed + 1;
          myCurrentKey = default(TKey);
          return false;
        }

        public TKey Current {
          get {
            if (myIndex == 0 || myIndex == myDictionary.myEntriesUsed + 1) {
              throw new InvalidOperationException("Enumeration was not started or already ended");
            }
            return myCurrentKey;
          }
        }

        object IEnumerator.Current {
          get { return Current; }
        }

        void IEnumerator.Reset() {
          if (myVersion != myDictionary.myVersion) {
            throw new InvalidOperationException("Collection has been modified");
          }
          myIndex = 0;
          myCurrentKey = default(TKey);
        }
      }
    }

    /// <summary>
    /// A read-only view over the map's values; Contains costs a linear scan through ContainsValue.
    /// </summary>
    public sealed class ValueCollection : ICollection<TValue>, IEnumerable<TValue>, IEnumerable {
      private readonly HashMap<TKey, TValue> myDictionary;

      public ValueCollection(HashMap<TKey, TValue> dictionary) {
        if (dictionary == null) {
          throw new ArgumentNullException("dictionary");
        }
        myDictionary = dictionary;
      }

      IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator() {
        return new ValueEnumerator(myDictionary);
      }

      IEnumerator IEnumerable.GetEnumerator() {
        return new ValueEnumerator(myDictionary);
      }

      public ValueEnumerator GetEnumerator() {
        return new ValueEnumerator(myDictionary);
      }

      void ICollection<TValue>.Add(TValue item) {
        throw new CollectionReadOnlyException();
      }

      void ICollection<TValue>.Clear() {
        throw new CollectionReadOnlyException();
      }

      bool ICollection<TValue>.Contains(TValue item) {
        return myDictionary.ContainsValue(item);
      }

      public void CopyTo(TValue[] array, int arrayIndex) {
        if (array.Length < arrayIndex + Count)
          throw new ArgumentOutOfRangeException("array", "Array length is not large enough to store requested data");

        var destindex = arrayIndex;
        for (int i = 0; i < myDictionary.myEntriesUsed; i++) {
          if (myDictionary.myEntries[i].HashCode >= 0) {
            array[destindex++] = myDictionary.myEntries[i].Value;
          }
        }
      }

      bool ICollection<TValue>.Remove(TValue item) {
        throw new CollectionReadOnlyException();
      }

      public int Count {
        get { return myDictionary.Count; }
      }

      bool ICollection<TValue>.IsReadOnly {
        get { return true; }
      }

      [System.Serializable]
      [StructLayout(LayoutKind.Auto)]
      public struct ValueEnumerator : IEnumerator<TValue> {
        private readonly HashMap<TKey, TValue> myDictionary;
        private int myIndex;
        private readonly int myVersion;
        private TValue myCurrentValue;

        internal ValueEnumerator(HashMap<TKey, TValue> dictionary) {
          myDictionary = dictionary;
          myVersion = dictionary.myVersion;
          myIndex = 0;
          myCurrentValue = default(TValue);
        }

        public void Dispose() {
        }

        /// <summary>
        /// Same scan as PairEnumerator.MoveNext, yielding only the value of each live slot.
        /// </summary>
        public bool MoveNext() {
          if (myVersion != myDictionary.myVersion) {
            throw new InvalidOperationException("Collection has been modified");
          }
          Entry[] entries = myDictionary.myEntries;
          while (myIndex < myDictionary.myEntriesUsed) {
            if (entries[myIndex].HashCode != -1) {
              myCurrentValue = entries[myIndex].Value;
              myIndex++;
              return true;
            }
            myIndex++;
          }
          myIndex = myDictionary.myEntriesUsed + 1;
          myCurrentValue = default(TValue);
          return false;
        }

        public TValue Current {
          get {
            if (myIndex == 0 || myIndex == myDictionary.myEntriesUsed + 1) {
              throw new InvalidOperationException("Enumeration was not started or already ended");
            }
            return myCurrentValue;
          }
        }

        object IEnumerator.Current {
          get { return Current; }
        }

        void IEnumerator.Reset() {
          if (myVersion != myDictionary.myVersion) {
            throw new InvalidOperationException("Collection has been modified");
          }
          myIndex = 0;
          myCurrentValue = default(TValue);
        }
      }
    }

    private void RemoveEntry(int entryIndex) {
      Entry entry = myEntries[entryIndex];
      // A negative previous index means the entry heads its chain, so the bucket itself must be
      // repointed. Its hash is already nonnegative, so the modulo gives the right bucket.
      if (entry.PrevEntryIndex < 0)
        myHashToEntryIndex[entry.HashCode % myHashToEntryIndex.Length] = entry.NextEntryIndex;
      else
        myEntries[entry.PrevEntryIndex].NextEntryIndex = entry.NextEntryIndex;
      if (entry.NextEntryIndex >= 0)
        myEntries[entry.NextEntryIndex].PrevEntryIndex = entry.PrevEntryIndex;
      // The -1 hash is what every scan uses to skip this slot, and int.MinValue keeps a free slot
      // from looking like a chain head.
      myEntries[entryIndex].HashCode = -1;
      myEntries[entryIndex].PrevEntryIndex = int.MinValue;
      myEntries[entryIndex].NextEntryIndex = myFirstFreeIndex;
      // Clearing drops references held by the removed pair; myEntriesUsed is left as is, and the
      // slot waits on the free list for Insert.
      myEntries[entryIndex].Key = default(TKey);
      myEntries[entryIndex].Value = default(TValue);
      myFirstFreeIndex = entryIndex;
      myFreeCount++;
    }

    private bool CompareKey(TKey key, int entryIndex) {
      return myComparer.Equals(myEntries[entryIndex].Key, key);
    }

    /// <summary>
    /// Returns the slot index of a live entry equal to the key, or -1. The cheap hash comparison
    /// runs before the comparer's Equals.
    /// </summary>
    private int GetEntryIndex([CanBeNull] TKey key) {
      if (key == null) {
        throw new ArgumentNullException("key");
      }
      if (myHashToEntryIndex != null) {
        int hashCode = myComparer.GetHashCode(key) & 0x7fffffff;
        int bucket = hashCode % myHashToEntryIndex.Length;
        int steps = 0;
        for (int index = myHashToEntryIndex[bucket]; index >= 0; index = myEntries[index].NextEntryIndex) {
          if ((myEntries[index].HashCode == hashCode) && CompareKey(key, index))
            return index;
          steps++;
        }
      }
      return -1;
    }

    private void Initialize(int capacity) {
      // Both arrays get the same prime length, so the entry array fills exactly when the load
      // reaches one entry per bucket.
      int prime = PrimeFinder.NextPrime(capacity);
      myHashToEntryIndex = new int[prime];
      for (int i = 0; i < myHashToEntryIndex.Length; i++) {
        myHashToEntryIndex[i] = -1;
      }
      myEntries = new Entry[prime];
      myFirstFreeIndex = -1;
    }

    private void Insert(TKey key, TValue value, bool add) {
      if (key == null) {
        throw new ArgumentNullException("key");
      }
      if (myHashToEntryIndex == null) {
        Initialize(0);
      }
      int hashCode = myComparer.GetHashCode(key) & 0x7fffffff;
      int bucket = hashCode % myHashToEntryIndex.Length;
      int steps = 0;
      // An existing key is detected before any slot is taken, so an overwrite never changes Count
      // or the layout.
      for (int index = myHashToEntryIndex[bucket]; index >= 0; index = myEntries[index].NextEntryIndex) {
        if ((myEntries[index].HashCode == hashCode) && CompareKey(key, index)) {
          if (add)
            throw new ArgumentException("An item with the same key has already been added.");
          myEntries[index].Value = value;
          myVersion++;
          return;
        }
        steps++;
      }
      int newIndex;
      // Freed slots are reused first. The array grows only when none are free and every slot up to
      // its length has been handed out.
      if (myFreeCount > 0) {
        newIndex = myFirstFreeIndex;
        myFirstFreeIndex = myEntries[newIndex].NextEntryIndex;
        myFreeCount--;
      } else {
        if (myEntriesUsed == myEntries.Length) {
          Resize();
          // The bucket must be recomputed because the modulus changed. For example, if the length
          // grows from 7 to 17, hash 24 moves from bucket 3 to bucket 7.
          bucket = hashCode % myHashToEntryIndex.Length;
        }
        newIndex = myEntriesUsed;
        myEntriesUsed++;
      }
      myEntries[newIndex].HashCode = hashCode;
      // The new entry becomes the chain head, and the old head, if any, gets its back link.
      myEntries[newIndex].NextEntryIndex = myHashToEntryIndex[bucket];
      myEntries[newIndex].PrevEntryIndex = -1;
      if (myHashToEntryIndex[bucket] >= 0)
        myEntries[myHashToEntryIndex[bucket]].PrevEntryIndex = newIndex;
      myEntries[newIndex].Key = key;
      myEntries[newIndex].Value = value;
      myHashToEntryIndex[bucket] = newIndex;
      myVersion++;
    }

    private void Resize() {
      // Insert calls this only when no slot is free, so every copied slot below myEntriesUsed is
      // live and has a nonnegative hash.
      int prime = PrimeFinder.NextPrime(myEntriesUsed * 2);
      var newHashToEntryIndex = new int[prime];
      var i = 0;
      for (i = 0; i < newHashToEntryIndex.Length; i++) {
        newHashToEntryIndex[i] = -1;
      }
      var newEntries = new HashMap<TKey, TValue>.Entry[prime];
      // Copying keeps each entry at its old index, so only the chain links and the bucket heads
      // need rebuilding.
      Array.Copy(myEntries, 0, newEntries, 0, myEntriesUsed);
      // Chains are rebuilt from scratch under the new modulus. Each entry is pushed onto its
      // bucket's head, so within a bucket higher indices come first.
      for (i = 0; i < myEntriesUsed; i++) {
        int bucket = newEntries[i].HashCode % prime;
        newEntries[i].NextEntryIndex = newHashToEntryIndex[bucket];
        newEntries[i].PrevEntryIndex = -1;
        if (newHashToEntryIndex[bucket] >= 0) {
          newEntries[newHashToEntryIndex[bucket]].PrevEntryIndex = i;
        }
        newHashToEntryIndex[bucket] = i;
      }
      myHashToEntryIndex = newHashToEntryIndex;
      myEntries = newEntries;
    }

    #region Debug

    private static readonly Statistics Statistics = Statistics.Allocate(string.Format("Collections.HashMap.<{0},{1}>", typeof(TKey).Name, typeof(TValue).Name));

    #endregion
  }

}
