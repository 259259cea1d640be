/*
 * Implements a mutable hash dictionary with separate chaining, keeping its entries and bucket
 * heads in ChunkArray storage instead of plain arrays. Each bucket slot holds the index of the
 * first entry in its chain, and each Entry links to the next entry through NextEntryIndex, with -1
 * ending a chain. Removed entries go on a free list headed by myFirstFreeIndex and are reused by
 * later inserts, while myEntriesUsed counts the slots ever handed out. Every mutation increments
 * myVersion, which the map, key and value enumerators compare to detect changes during iteration.
 * KeyCollection and ValueCollection are read-only live views over the same entries.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Util.DataStructures
{
  [Serializable]
  public class ChunkHashMap<TKey, TValue> :
    IDictionary<TKey, TValue>
  {
    /// <summary>Opaque struct storing entries for ChunkHashMap. Do not use directly</summary>
    [StructLayout(LayoutKind.Auto)]
    private struct Entry
    {
      /// <summary>
      /// Masked, non-negative hash of a live entry. A removed slot holds -1, which is how
      /// enumeration, CopyTo and ContainsValue tell live entries from free ones.
      /// </summary>
      public int HashCode;
      /// <summary>
      /// Index of the next entry in the same bucket chain, or of the next free slot once the entry
      /// is removed; -1 ends either list.
      /// </summary>
      public int NextEntryIndex;
      public TValue Value;
      public TKey Key;
    }

    private readonly IEqualityComparer<TKey> myComparer;
    private ChunkArray<Entry> myEntries;
    /// <summary>
    /// Bucket heads: bucket b holds the index of the first entry whose hash % Length equals b, or
    /// -1 if it is empty. A Length of 0 means nothing has been allocated yet, and every lookup
    /// checks for that.
    /// </summary>
    private ChunkArray<int> myHashToEntryIndex;
    /// <summary>
    /// Slots below this index are either live or on the free list. Slots at or above it have never
    /// been filled, and every scan stops there.
    /// </summary>
    private int myEntriesUsed;
    private int myFirstFreeIndex;
    /// <summary>
    /// Count of slots on the free list. Insert reuses one of them before appending a new slot.
    /// </summary>
    private int myFreeCount;
    [NonSerialized]
    private KeyCollection myKeys;
    [NonSerialized]
    private ValueCollection myValues;
    /// <summary>
    /// Incremented on every successful mutation. Enumerators capture it at creation and throw once
    /// it differs.
    /// </summary>
    private int myVersion;

    /// <summary>
    /// Named from the type arguments, e.g. Collections.ChunkHashMap.&lt;String,Int32&gt; for string
    /// keys and int values.
    /// </summary>
    private static readonly Statistics Statistics = Statistics.Allocate(
      string.Format("Collections.ChunkHashMap.<{0},{1}>", typeof(TKey).Name, typeof(TValue).Name)
    );

    public ChunkHashMap()
      : this(0, null)
    {
    }

    public ChunkHashMap(IDictionary<TKey, TValue> dictionary)
      : this(dictionary, null)
    {
    }

    public ChunkHashMap(IEqualityComparer<TKey> comparer)
      : this(0, comparer)
    {
    }

    public ChunkHashMap(int capacity)
      : this(capacity, null)
    {
    }

    /// <summary>
    /// Presizes to the source's count, then adds each pair. Keys that were distinct in the source
    /// but are equal under this comparer make Add throw.
    /// </summary>
    public ChunkHashMap(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
      : this((dictionary != null) ? dictionary.Count : 0, comparer)
    {
      if (dictionary == null)
        throw new ArgumentNullException("dictionary");
      foreach (KeyValuePair<TKey, TValue> kvp in dictionary)
        Add(kvp.Key, kvp.Value);
    }

    /// <summary>
    /// A capacity of 0 allocates nothing; the first Insert calls Initialize(1).
    /// </summary>
    public ChunkHashMap(int capacity, IEqualityComparer<TKey> comparer)
    {
      if (capacity < 0)
        throw new ArgumentOutOfRangeException("capacity");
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

    ICollection<TKey> IDictionary<TKey, TValue>.Keys
    {
      get { return Keys; }
    }

    ICollection<TValue> IDictionary<TKey, TValue>.Values
    {
      get { return Values; }
    }

    public KeyCollection Keys
    {
      get { return myKeys ?? (myKeys = new KeyCollection(this)); }
    }

    public ValueCollection Values
    {
      get { return myValues ?? (myValues = new ValueCollection(this)); }
    }

    public int Count
    {
      // Slots ever used minus freed ones; e.g. 5 slots handed out with 2 of them removed gives 3.
      get { return myEntriesUsed - myFreeCount; }
    }

    public void Add(TKey key, TValue value)
    {
      Insert(key, value, true);
    }

    /// <summary>
    /// Walks the bucket chain while tracking the previous entry, so that RemoveEntry can relink
    /// either the bucket head or that predecessor.
    /// </summary>
    public bool Remove(TKey key)
    {
      if (key == null) throw new ArgumentNullException("key");
      if (myHashToEntryIndex.Length > 0) {
        // The mask clears the sign bit, so both the bucket index and the stored hash are
        // non-negative; e.g. -5 becomes 2147483643.
        int hashCode = myComparer.GetHashCode(key) & 0x7FFFFFFF;
        int targetBucket = hashCode % myHashToEntryIndex.Length;
        int entryIndex = myHashToEntryIndex[targetBucket];

        int prevIndex = -1;
        while (entryIndex >= 0) {
          Entry entry = myEntries[entryIndex];
          int nextIndex = entry.NextEntryIndex;
          if (entry.HashCode == hashCode && myComparer.Equals(entry.Key, key)) {
            RemoveEntry(entryIndex, prevIndex);
            myVersion++;
            return true;
          }
          prevIndex = entryIndex;
          entryIndex = nextIndex;
        }
      }
      return false;
    }

    public void Clear()
    {
      // Runs only once something has been inserted, which also guarantees that the bucket array
      // exists. Storage is kept at its current size.
      if (myEntriesUsed > 0) {
        myHashToEntryIndex.SetAll(-1);
        myEntries.Clear();
        // The free list is emptied, since all slots are reused from index 0 again.
        myFirstFreeIndex = -1;
        myEntriesUsed = 0;
        myFreeCount = 0;
        myVersion++;
      }
    }

    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
    {
      Add(item.Key, item.Value);
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
    {
      int index = GetEntryIndex(item.Key);
      if (index == -1)
        return false;
      // The key matches under the map's comparer, while the value must match under the default
      // comparer for TValue.
      return EqualityComparer<TValue>.Default.Equals(myEntries[index].Value, item.Value);
    }

    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      // Checks room for Count pairs from arrayIndex; e.g. a length of 10, an arrayIndex of 8 and a
      // Count of 3 throw.
      if (array.Length < arrayIndex + Count)
        throw new ArgumentOutOfRangeException("array", "Array length is not large enough to store requested data");
      int i = arrayIndex;
      // Scans slots up to myEntriesUsed in slot order and skips freed ones (HashCode -1), so the
      // output follows slot order, not insertion or bucket order.
      for (int cur = 0; cur < myEntriesUsed; cur++)
        if (myEntries[cur].HashCode >= 0)
          array[i++] = new KeyValuePair<TKey, TValue>(myEntries[cur].Key, myEntries[cur].Value);
    }

    /// <summary>
    /// Same chain walk as Remove(TKey), but the pair is removed only when the stored value also
    /// matches under the default TValue comparer.
    /// </summary>
    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
    {
      if (myHashToEntryIndex.Length > 0) {
        TKey key = item.Key;
        int hashCode = myComparer.GetHashCode(key) & 0x7FFFFFFF;
        int targetBucket = hashCode % myHashToEntryIndex.Length;
        int entryIndex = myHashToEntryIndex[targetBucket];

        int prevIndex = -1;
        while (entryIndex >= 0) {
          Entry entry = myEntries[entryIndex];
          int nextIndex = entry.NextEntryIndex;
          if (entry.HashCode == hashCode && myComparer.Equals(entry.Key, key) &&
              EqualityComparer<TValue>.Default.Equals(entry.Value, item.Value)) {
            RemoveEntry(entryIndex, prevIndex);
            myVersion++;
            return true;
          }
          prevIndex = entryIndex;
          entryIndex = nextIndex;
        }
      }
      return false;
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.IsReadOnly
    {
      get { return false; }
    }

    public bool ContainsKey(TKey key)
    {
      return GetEntryIndex(key) >= 0;
    }

    public bool ContainsValue(TValue value)
    {
      // Linear scan over all used slots. A null value is matched by reference, any other value by
      // the default comparer.
      if (ReferenceEquals(value, null)) {
        for (int i = 0; i < myEntriesUsed; i++) {
          if (myEntries[i].HashCode >= 0 && ReferenceEquals(myEntries[i].Value, null))
            return true;
        }
        return false;
      }
      else {
        IEqualityComparer<TValue> c = EqualityComparer<TValue>.Default;
        for (int i = 0; i < myEntriesUsed; i++) {
          if (myEntries[i].HashCode >= 0 && c.Equals(myEntries[i].Value, value))
            return true;
        }
        return false;
      }
    }

    public TValue this[TKey key]
    {
      get
      {
        int index = GetEntryIndex(key);
        if (index < 0)
          throw new KeyNotFoundException();
        else
          return myEntries[index].Value;
      }
      set
      {
        // Adds the key if it is missing; otherwise it overwrites the value and still increments
        // myVersion.
        Insert(key, value, false);
      }
    }

    public bool IsEmpty()
    {
      return myEntriesUsed - myFreeCount == 0;
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      if (key == null)
        throw new ArgumentNullException("key");
      int index = GetEntryIndex(key);
      if (index >= 0)
      {
        value = myEntries[index].Value;
        return true;
      }
      else
      {
        value = default(TValue);
        return false;
      }
    }

    #region Iterator

    IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
    {
      return new Enumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return new Enumerator(this);
    }

    public Enumerator GetEnumerator()
    {
      return new Enumerator(this);
    }

    #endregion

    /// <summary>
    /// Unlinks the entry, then turns its slot into the new free-list head. Writes go through
    /// GetLocation's Array and Offset so the stored Entry is changed in place. Key and Value are
    /// reset to their defaults so the map no longer references them.
    /// </summary>
    private void RemoveEntry(int entryIndex, int prevIndex)
    {
      var location = myEntries.GetLocation(entryIndex);
      Entry entry = location.Array[location.Offset];
      // A negative prevIndex means the entry is first in its chain, so the bucket slot itself must
      // skip to the next entry.
      if (prevIndex < 0) {
        var bucketLocation = myHashToEntryIndex.GetLocation(entry.HashCode % myHashToEntryIndex.Length);
        bucketLocation.Array[bucketLocation.Offset] = entry.NextEntryIndex;
      }
      else {
        var prevLocation = myEntries.GetLocation(prevIndex);
        prevLocation.Array[prevLocation.Offset].NextEntryIndex = entry.NextEntryIndex;
      }
      location.Array[location.Offset].HashCode = -1;
      location.Array[location.Offset].NextEntryIndex = myFirstFreeIndex;
      location.Array[location.Offset].Key = default(TKey);
      location.Array[location.Offset].Value = default(TValue);
      myFirstFreeIndex = entryIndex;
      myFreeCount++;
    }

    private bool CompareKey(TKey key, int entryIndex)
    {
      return myComparer.Equals(myEntries[entryIndex].Key, key);
    }

    /// <summary>
    /// Hashes the key once, then follows its bucket's chain. The cheap HashCode comparison runs
    /// before the comparer's Equals. Returns -1 when storage is unallocated or no entry matches.
    /// </summary>
    private int GetEntryIndex([CanBeNull] TKey key)
    {
      if (key == null) throw new ArgumentNullException("key");
      if (myHashToEntryIndex.Length > 0) {
        int hashCode = myComparer.GetHashCode(key) & 0x7FFFFFFF;
        int entryIndex = myHashToEntryIndex[hashCode % myHashToEntryIndex.Length];
        while (entryIndex >= 0) {
          Entry entry = myEntries[entryIndex];
          if (entry.HashCode == hashCode && myComparer.Equals(key, entry.Key))
            return entryIndex;
          entryIndex = entry.NextEntryIndex;
        }
      }
      return -1;
    }

    /// <summary>
    /// Sizes both the bucket array and entry storage to PrimeFinder.NextPrime(capacity) and marks
    /// every bucket empty with -1.
    /// </summary>
    private void Initialize(int capacity)
    {
      int size = PrimeFinder.NextPrime(capacity);
      myHashToEntryIndex = new ChunkArray<int>(size);
      myHashToEntryIndex.SetAll(-1);
      myEntries = new ChunkArray<Entry>(size);
      myFirstFreeIndex = -1;
    }

    /// <summary>
    /// Scans the key's chain first: an existing key throws when add is true and has its value
    /// replaced when it is false. Otherwise a slot is taken from the free list or appended at
    /// myEntriesUsed, and the new entry is pushed onto the head of its bucket chain.
    /// </summary>
    private void Insert(TKey key, TValue value, bool add)
    {
      if (key == null) throw new ArgumentNullException("key");
      if (myHashToEntryIndex.Length == 0)
        Initialize(1);

      int hashCode = myComparer.GetHashCode(key) & 0x7FFFFFFF;
      int targetBucket = hashCode % myHashToEntryIndex.Length;
      int currentIndex = myHashToEntryIndex[targetBucket];

      while (currentIndex >= 0) {
        var entryLocation = myEntries.GetLocation(currentIndex);
        Entry entry = entryLocation.Value;
        if (entry.HashCode == hashCode && myComparer.Equals(key, entry.Key)) {
          if (add) {
            throw new ArgumentException("An item with the same key has already been added.");
          }
          else {
            entryLocation.Array[entryLocation.Offset].Value = value;
            myVersion++;
            return;
          }
        }
        currentIndex = entry.NextEntryIndex;
      }

      int newIndex;
      if (myFreeCount > 0) {
        newIndex = myFirstFreeIndex;
        // Pops the free-list head; the freed slot's NextEntryIndex points to the next free slot.
        myFirstFreeIndex = myEntries[newIndex].NextEntryIndex;
        myFreeCount--;
      }
      else {
        // The storage is full only when no free slots remain and every allocated slot has been
        // handed out.
        if (myEntriesUsed == myEntries.Length) {
          Expand();
          // Resize changes the bucket count, so the bucket index has to be recomputed from the
          // same hash before linking.
          targetBucket = hashCode % myHashToEntryIndex.Length;
        }
        newIndex = myEntriesUsed;
        myEntriesUsed++;
      }

      var newEntryLocation = myEntries.GetLocation(newIndex);
      var bucketLocation = myHashToEntryIndex.GetLocation(targetBucket);

      // set new entry
      newEntryLocation.Array[newEntryLocation.Offset].HashCode = hashCode;
      // The new entry points at the old chain head, then becomes the head itself.
      newEntryLocation.Array[newEntryLocation.Offset].NextEntryIndex = bucketLocation.Array[bucketLocation.Offset];
      newEntryLocation.Array[newEntryLocation.Offset].Key = key;
      newEntryLocation.Array[newEntryLocation.Offset].Value = value;
      bucketLocation.Array[bucketLocation.Offset] = newIndex;
      myVersion++;
    }

    /// <summary>
    /// Resizes to NextPrime(myEntriesUsed), which counts freed slots too, because entries keep
    /// their indices and live entries are never moved to close gaps.
    /// </summary>
    public void Compact()
    {
      if (myHashToEntryIndex.Length > 0)
        Resize(PrimeFinder.NextPrime(myEntriesUsed));
    }

    private void Expand()
    {
      // Grows to the next prime at or above twice the used slots.
      Resize(PrimeFinder.NextPrime(myEntriesUsed * 2));
    }

    /// <summary>
    /// Resizes entry storage and rebuilds every chain against a new bucket array. Live entries keep
    /// their slot index, e.g. hash 17 with a capacity of 7 lands in bucket 3. Slots are pushed in
    /// ascending order, so later slots come first within a chain.
    /// </summary>
    private void Resize(int newCapacity)
    {
      var newHashToEntryIndex = new ChunkArray<int>(newCapacity);
      newHashToEntryIndex.SetAll(-1);

      myEntries.Resize(newCapacity);
      for (int i = 0; i < myEntriesUsed; i++)
      {
        var entryLocation = myEntries.GetLocation(i);
        // Freed slots are skipped, so their NextEntryIndex links are left alone and the free list
        // stays intact.
        if (entryLocation.Array[entryLocation.Offset].HashCode < 0)
          continue;
        int bucket = entryLocation.Array[entryLocation.Offset].HashCode % newCapacity;
        var bucketLocation = newHashToEntryIndex.GetLocation(bucket);
        entryLocation.Array[entryLocation.Offset].NextEntryIndex = bucketLocation.Array[bucketLocation.Offset];
        bucketLocation.Array[bucketLocation.Offset] = i;
      }
      myHashToEntryIndex = newHashToEntryIndex;
    }

    /// <summary>
    /// Struct enumerator over the map's slots, reporting live entries only.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto)]
    public struct Enumerator : IEnumerator<KeyValuePair<TKey, TValue>>
    {
      private readonly ChunkHashMap<TKey, TValue> myDictionary;
      private readonly int myVersion;
      private ChunkArray<Entry>.Enumerator myEnumerator;

      internal Enumerator(ChunkHashMap<TKey, TValue> dictionary)
      {
        myDictionary = dictionary;
        myVersion = dictionary.myVersion;
        myEnumerator = myDictionary.myEntries.GetEnumerator();
      }

      public bool MoveNext()
      {
        // Any Add, set, Remove or Clear made after this enumerator was created makes it throw
        // here.
        if (myVersion != myDictionary.myVersion)
          throw new InvalidOperationException("Collection has been modified");

        while (myEnumerator.MoveNext()) {
          // Slots at myEntriesUsed and beyond were never filled, so reaching that position ends
          // the iteration.
          if (myEnumerator.Index == myDictionary.myEntriesUsed)
            return false;
          // Freed slots have HashCode -1 and are passed over.
          if (myEnumerator.Current.HashCode >= 0)
            return true;
        }

        return false;
      }

      public KeyValuePair<TKey, TValue> Current
      {
        get
        {
          // Reads the slot at the current position without checking myVersion.
          var currentEntry = myEnumerator.Current;
          return new KeyValuePair<TKey, TValue>(currentEntry.Key, currentEntry.Value);
        }
      }

      public void Dispose()
      {
        myEnumerator.Dispose();
      }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      void IEnumerator.Reset()
      {
        if (myVersion != myDictionary.myVersion)
          throw new InvalidOperationException("Collection has been modified");
        myEnumerator.Reset();
      }
    }

    /// <summary>Collection of keys for ChunkHashMap</summary>
    public sealed class KeyCollection : ICollection<TKey>
    {
      /// <summary>
      /// The view reads the map directly, so its Count and enumeration reflect every later change
      /// to the map.
      /// </summary>
      private readonly ChunkHashMap<TKey, TValue> myDictionary;

      public KeyCollection(ChunkHashMap<TKey, TValue> dictionary)
      {
        if (dictionary == null)
          throw new ArgumentNullException("dictionary");
        myDictionary = dictionary;
      }

      #region Iterator

      IEnumerator<TKey> IEnumerable<TKey>.GetEnumerator()
      {
        return new Enumerator(myDictionary);
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return new Enumerator(myDictionary);
      }

      public Enumerator GetEnumerator()
      {
        return new Enumerator(myDictionary);
      }

      #endregion

      #region ICollection<TKey> Members

      /// <summary>
      /// The view cannot change the map: Add, Clear and Remove all throw
      /// CollectionReadOnlyException.
      /// </summary>
      void ICollection<TKey>.Add(TKey item)
      {
        throw new CollectionReadOnlyException();
      }

      void ICollection<TKey>.Clear()
      {
        throw new CollectionReadOnlyException();
      }

      bool ICollection<TKey>.Contains(TKey item)
      {
        return myDictionary.ContainsKey(item);
      }

      /// <summary>
      /// Checks room for Count keys starting at arrayIndex, then copies live keys in slot order,
      /// skipping freed slots.
      /// </summary>
      public void CopyTo(TKey[] array, int arrayIndex)
      {
        if (array.Length < arrayIndex + Count)
          throw new ArgumentOutOfRangeException("array", "Array length is not large enough to store requested data");
        int i = arrayIndex;
        for (int cur = 0; cur < myDictionary.myEntriesUsed; cur++)
          if (myDictionary.myEntries[cur].HashCode >= 0)
            array[i++] = myDictionary.myEntries[cur].Key;
      }

      bool ICollection<TKey>.Remove(TKey item)
      {
        throw new CollectionReadOnlyException();
      }

      public int Count
      {
        get { return myDictionary.Count; }
      }

      bool ICollection<TKey>.IsReadOnly
      {
        get { return true; }
      }

      #endregion

      /// <summary>
      /// Key-only enumerator. It uses the same version check, stop at myEntriesUsed and skipping of
      /// freed slots as the map enumerator.
      /// </summary>
      [Serializable]
      [StructLayout(LayoutKind.Auto)]
      public struct Enumerator : IEnumerator<TKey>
      {
        private readonly ChunkHashMap<TKey, TValue> myDictionary;
        private ChunkArray<Entry>.Enumerator myEnumerator;
        private readonly int myVersion;

        internal Enumerator(ChunkHashMap<TKey, TValue> dictionary)
        {
          myDictionary = dictionary;
          myVersion = dictionary.myVersion;
          myEnumerator = myDictionary.myEntries.GetEnumerator();
        }

        public void Dispose()
        {
          myEnumerator.Dispose();
        }

        public bool MoveNext()
        {
          if (myVersion != myDictionary.myVersion)
            throw new InvalidOperationException("Collection has been modified");

          while (myEnumerator.MoveNext()) {
            if (myEnumerator.Index == myDictionary.myEntriesUsed)
              return false;
            if (myEnumerator.Current.HashCode >= 0)
              return true;
          }

          return false;
        }

        public TKey Current
        {
          get { return myEnumerator.Current.Key; }
        }

        object IEnumerator.Current
        {
          get { return Current; }
        }

        void IEnumerator.Reset()
        {
          if (myVersion != myDictionary.myVersion)
            throw new InvalidOperationException("Collection has been modified");
          myEnumerator.Reset();
        }
      }
    }

    /// <summary>Collection of values for ChunkHashMap</summary>
    public sealed class ValueCollection : ICollection<TValue>
    {
      /// <summary>
      /// Live map backing this read-only view of values.
      /// </summary>
      private readonly ChunkHashMap<TKey, TValue> myDictionary;

      public ValueCollection(ChunkHashMap<TKey, TValue> dictionary)
      {
        if (dictionary == null)
          throw new ArgumentNullException("dictionary");
        myDictionary = dictionary;
      }

      #region Iterator

      IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
      {
        return new Enumerator(myDictionary);
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return new Enumerator(myDictionary);
      }

      public Enumerator GetEnumerator()
      {
        return new Enumerator(myDictionary);
      }

      #endregion

      #region ICollection<TValue> Members

      void ICollection<TValue>.Add(TValue item)
      {
        throw new CollectionReadOnlyException();
      }

      void ICollection<TValue>.Clear()
      {
        throw new CollectionReadOnlyException();
      }

      bool ICollection<TValue>.Contains(TValue item)
      {
        // Delegates to the linear ContainsValue scan, so this costs time proportional to the
        // number of used slots.
        return myDictionary.ContainsValue(item);
      }

      /// <summary>
      /// Copies live values in slot order after the same room check as the key copy.
      /// </summary>
      public void CopyTo(TValue[] array, int arrayIndex)
      {
        if (array.Length < arrayIndex + Count)
          throw new ArgumentOutOfRangeException("array", "Array length is not large enough to store requested data");
        int i = arrayIndex;
        for (int cur = 0; cur < myDictionary.myEntriesUsed; cur++)
          if (myDictionary.myEntries[cur].HashCode >= 0)
            array[i++] = myDictionary.myEntries[cur].Value;
      }

      bool ICollection<TValue>.Remove(TValue item)
      {
        throw new CollectionReadOnlyException();
      }

      public int Count
      {
        get { return myDictionary.Count; }
      }

      bool ICollection<TValue>.IsReadOnly
      {
        get { return true; }
      }

      #endregion

      /// <summary>
      /// Value-only enumerator. It throws once myVersion changes and stops at myEntriesUsed, like
      /// the other enumerators.
      /// </summary>
      [Serializable]
      [StructLayout(LayoutKind.Auto)]
      public struct Enumerator : IEnumerator<TValue>
      {
        private readonly ChunkHashMap<TKey, TValue> myDictionary;
        private ChunkArray<Entry>.Enumerator myEnumerator;
        private readonly int myVersion;

        internal Enumerator(ChunkHashMap<TKey, TValue> dictionary)
        {
          myDictionary = dictionary;
          myVersion = dictionary.myVersion;
          myEnumerator = myDictionary.myEntries.GetEnumerator();
        }

        public void Dispose()
        {
          myEnumerator.Dispose();
        }

        public bool MoveNext()
        {
          if (myVersion != myDictionary.myVersion)
            throw new InvalidOperationException("Collection has been modified");

          while (myEnumerator.MoveNext()) {
            if (myEnumerator.Index == myDictionary.myEntriesUsed)
              return false;
            if (myEnumerator.Current.HashCode >= 0)
              return true;
          }

          return false;
        }

        public TValue Current
        {
          get { return myEnumerator.Current.Value; }
        }

        object IEnumerator.Current
        {
          get { return Current; }
        }

        void IEnumerator.Reset()
        {
          if (myVersion != myDictionary.myVersion)
            throw new InvalidOperationException("Collection has been modified");
          myEnumerator.Reset();
        }
      }
    }
  }
}
