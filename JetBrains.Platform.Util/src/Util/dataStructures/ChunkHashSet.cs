/*
 * Implements a hash set with separate chaining, kept in two ChunkArray tables: a bucket table
 * holding the index of each chain's first entry, and an entry table whose slots carry the masked
 * hash code, the next index in the chain and the element. Adding hashes the element and scans its
 * bucket's chain. If no equal element is there, it takes a slot from the free list or from the end
 * of the used region, growing both tables first when they are full. Removal unlinks the entry and
 * pushes its slot onto a free list threaded through NextEntryIndex, marking it with hash code -1.
 * Resize, the subset checks and the enumerator skip slots marked this way. Add, Remove and Clear
 * bump a version counter that the enumerator checks on every step.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  [DebuggerDisplay("Count = {Count}")]
  [DebuggerTypeProxy(typeof(HashSetDebugView<>))]
  public class ChunkHashSet<T> : ICollection<T>
  {
    /// <summary>
    /// Used for both hashing and equality; the constructor substitutes
    /// EqualityComparer&lt;T&gt;.Default for null, so it is never null.
    /// </summary>
    [NotNull]
    readonly IEqualityComparer<T> myComparer;

    /// <summary>
    /// Slots 0..myEntriesUsed-1 have been handed out at some point; freed ones among them have
    /// HashCode -1 and sit on the free list.
    /// </summary>
    ChunkArray<Entry> myEntries;
    /// <summary>
    /// Chain heads per bucket, -1 for an empty chain; its length is 0 until Initialize runs, which
    /// is why lookups test Length first.
    /// </summary>
    ChunkArray<int> myHashToEntryIndex;

    /// <summary>
    /// High-water mark of slots ever handed out; it drops only on Clear, since freed slots are
    /// reused rather than given back.
    /// </summary>
    int myEntriesUsed;
    /// <summary>
    /// Head of the free list, -1 when empty; freed slots are reused last-in, first-out.
    /// </summary>
    int myFirstFreeIndex;
    int myFreeCount;
    int myVersion;

    private static readonly Statistics Statistics = Statistics.Allocate(string.Format("Collections.HashSet.<{0}>", typeof(T).Name));


    public ChunkHashSet()
      : this(0, null)
    {
    }

    public ChunkHashSet([NotNull] IEnumerable<T> enumerable)
      : this(enumerable, null)
    {
    }

    public ChunkHashSet([CanBeNull] IEqualityComparer<T> comparer)
      : this(0, comparer)
    {
    }

    public ChunkHashSet(int capacity)
      : this(capacity, null)
    {
    }

    /// <summary>
    /// Pre-sizes only when the source is an ICollection&lt;T&gt; and its Count is known; otherwise
    /// the tables grow through Expand. Duplicates in the source are dropped by Add.
    /// </summary>
    public ChunkHashSet([NotNull] IEnumerable<T> enumerable, [CanBeNull] IEqualityComparer<T> comparer)
      : this(0, comparer)
    {
      if (enumerable == null)
        throw new ArgumentNullException("enumerable");

      var collection = enumerable as ICollection<T>;
      if (collection != null)
        Initialize(collection.Count);

      foreach (T item in enumerable)
        Add(item);
    }

    [EditorBrowsable(EditorBrowsableState.Never)]
    public ChunkHashSet([NotNull] ICollection<T> collection, [CanBeNull] IEqualityComparer<T> comparer)
      : this(0, comparer)
    {
      if (collection == null)
        throw new ArgumentNullException("collection");

      Initialize(collection.Count);

      foreach (T item in collection)
        Add(item);
    }


    /// <summary>
    /// A capacity of 0 leaves both tables unallocated until the first Add.
    /// </summary>
    public ChunkHashSet(int capacity, [CanBeNull] IEqualityComparer<T> comparer)
    {
      if (capacity < 0)
        throw new ArgumentOutOfRangeException("capacity");

      if (capacity > 0)
        Initialize(capacity);

      if (comparer == null)
        comparer = EqualityComparer<T>.Default;

      myComparer = comparer;
    }

    [NotNull]
    public IEqualityComparer<T> Comparer
    {
      get { return myComparer; }
    }

    public int Count
    {
      // Freed slots stay inside the used region, so they are subtracted: 5 slots used with 2 of
      // them freed gives 3.
      get { return myEntriesUsed - myFreeCount; }
    }

    bool ICollection<T>.IsReadOnly
    {
      get { return false; }
    }

    void ICollection<T>.Add(T item)
    {
      Add(item);
    }


    /// <summary>
    /// Returns false when an equal element is already present, leaving the stored one in place.
    /// </summary>
    public bool Add([CanBeNull] T element)
    {
      T _;
      return AddImpl(element, null, out _);
    }

    private bool AddImpl([CanBeNull] T element, [CanBeNull] Func<T, T> elementConverter, out T storedElement)
    {
      // Lazily allocates the tables on the first insertion into a set created without capacity.
      if (myHashToEntryIndex.Length == 0)
        Initialize(1);

      // Masking clears the sign bit, so the remainder below is a valid bucket and stored hash
      // codes are never negative, which leaves -1 free to mark freed slots.
      int hashCode = myComparer.GetHashCode(element) & 0x7FFFFFFF;
      int bucket = hashCode % myHashToEntryIndex.Length;
      // On a match, the caller gets the element already stored, and any converter is not called.
      for (int i = myHashToEntryIndex[bucket]; i >= 0; i = myEntries[i].NextEntryIndex)
        if (myEntries[i].HashCode == hashCode && myComparer.Equals(element, myEntries[i].Element))
        {
          storedElement = myEntries[i].Element;
          return false;
        }

      int index;
      if (myFreeCount > 0)
      {
        index = myFirstFreeIndex;
        myFirstFreeIndex = myEntries[index].NextEntryIndex;
        myFreeCount--;
      }
      else
      {
        // A full entry table forces Expand, which rebuilds the bucket table with a new length, so
        // the bucket must be recomputed or the entry would be linked into the wrong chain.
        if (myEntriesUsed == myEntries.Length)
        {
          Expand();
          bucket = hashCode % myHashToEntryIndex.Length;
        }

        index = myEntriesUsed;
        myEntriesUsed++;
      }

      // Writing through the location's Array and Offset updates the stored Entry struct in place.
      var entryLocation = myEntries.GetLocation(index);
      var hashToIndexLocation = myHashToEntryIndex.GetLocation(bucket);

      entryLocation.Array[entryLocation.Offset].HashCode = hashCode;
      // The new entry is prepended: it points at the old chain head and then becomes the head
      // itself.
      entryLocation.Array[entryLocation.Offset].NextEntryIndex = hashToIndexLocation.Array[hashToIndexLocation.Offset];
      storedElement = elementConverter == null ? element : elementConverter(element);
      entryLocation.Array[entryLocation.Offset].Element = storedElement;

      hashToIndexLocation.Array[hashToIndexLocation.Offset] = index;

      myVersion++;
      return true;
    }

    public bool Remove([CanBeNull] T element)
    {
      if (myHashToEntryIndex.Length > 0)
      {
        int hashCode = myComparer.GetHashCode(element) & 0x7FFFFFFF;
        int bucket = hashCode % myHashToEntryIndex.Length;
        int last = -1;
        // last trails i so RemoveEntry can relink the predecessor; it stays -1 while i is the
        // chain head.
        for (int i = myHashToEntryIndex[bucket]; i >= 0; last = i, i = myEntries[i].NextEntryIndex)
        {
          Entry entry = myEntries[i];
          if (entry.HashCode == hashCode && myComparer.Equals(entry.Element, element))
          {
            RemoveEntry(i, last);
            myVersion++;
            return true;
          }
        }
      }

      return false;
    }

    public void Clear()
    {
      // Nothing is reset when no slot was ever used. Otherwise all bucket heads become -1, while
      // the bucket table keeps its length.
      if (myEntriesUsed > 0)
      {
        myHashToEntryIndex.SetAll(-1);
        myEntries.Clear();
        myFirstFreeIndex = -1;
        myEntriesUsed = 0;
        myFreeCount = 0;
        myVersion++;
      }
    }

    public bool Contains([CanBeNull] T element)
    {
      return GetEntryIndex(element) >= 0;
    }

    /// <summary>
    /// Returns the stored instance equal to key, which may be a different object than key.
    /// </summary>
    public T GetValue([CanBeNull] T key)
    {
      var index = GetEntryIndex(key);
      if (index < 0)
        throw new KeyNotFoundException();
      return myEntries[index].Element;
    }

    /// <summary>
    /// Returns the existing equal element or, if none exists, stores and returns
    /// elementFactory(key), or key itself when no factory is given. The stored value is filed under
    /// key's hash, so it must compare equal to key for later lookups to find it.
    /// </summary>
    public T Intern([CanBeNull] T key, Func<T, T> elementFactory = null)
    {
      T value;
      AddImpl(key, elementFactory, out value);
      return value;
    }

    public bool TryGetValue([CanBeNull] T key, [CanBeNull] out T value)
    {
      int index = GetEntryIndex(key);
      if (index < 0)
      {
        value = default(T);
        return false;
      }
      value = myEntries[index].Element;
      return true;
    }

    public void CopyTo([NotNull] T[] array)
    {
      CopyTo(array, 0, Count);
    }

    public void CopyTo([NotNull] T[] array, int arrayIndex)
    {
      CopyTo(array, arrayIndex, Count);
    }

    /// <summary>
    /// Copies at most count elements in enumeration order, stopping early if the set runs out. For
    /// example, count 2 on a three-element set copies the first two elements.
    /// </summary>
    public void CopyTo([NotNull] T[] array, int arrayIndex, int count)
    {
      if (array == null)
        throw new ArgumentNullException("array");

      int remaining = count;
      int targetIndex = arrayIndex;
      foreach (T item in this)
      {
        if (remaining-- == 0)
          return;
        array[targetIndex++] = item;
      }
    }




    public void UnionWith([NotNull] IEnumerable<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");
      // Returning early on self also avoids adding to this set while enumerating it, which would
      // make the enumerator throw.
      if (ReferenceEquals(other, this))
        return;

      foreach (T element in other)
        Add(element);
    }

    private void IntersectWith([NotNull] ICollection<T> other)
    {
      for (int i = 0; i < myHashToEntryIndex.Length; i++)
      {
        // Walk each chain, removing entries not in other
        int entryIndex = myHashToEntryIndex[i];
        int prevIndex = -1;
        while (entryIndex >= 0)
        {
          var entry = myEntries[entryIndex];

          if (!other.Contains(entry.Element))
            RemoveEntry(entryIndex, prevIndex);
          else
            prevIndex = entryIndex;

          entryIndex = entry.NextEntryIndex;
        }

      }

    }

    private bool IsSubsetOf([NotNull] ICollection<T> other)
    {
      for (int i = 0; i < myEntriesUsed; i++)
      {
        if (myEntries[i].HashCode >= 0)
        {
          if (!other.Contains(myEntries[i].Element))
            return false;
        }
      }

      return true;
    }

    /// <summary>
    /// Keeps only elements also found in other. An empty collection clears the set. A JetHashSet is
    /// probed directly. Any other sequence is enumerated once into a bitmap of matched entry
    /// indexes, and then every unmarked entry is removed.
    /// </summary>
    public void IntersectWith([NotNull] IEnumerable<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");
      if (ReferenceEquals(other, this))
        return;

      if (Count == 0)
        return;

      var otherCollection = other as ICollection<T>;
      if (otherCollection != null)
      {
        if (otherCollection.Count == 0)
        {
          Clear();
          return;
        }
        if (otherCollection is JetHashSet<T>)
        {
          RemoveWhere(element => !otherCollection.Contains(element));
          return;
        }
      }

      // Sized to myEntriesUsed because that bounds every index GetEntryIndex can return.
      var bitArray = new BitArray(myEntriesUsed, false);

      foreach (T element in other)
      {
        int index = GetEntryIndex(element);
        if (index >= 0)
          bitArray.Set(index, true);
      }

      for (int i = 0; i < myHashToEntryIndex.Length; i++)
      {
        // Walk each chain, removing entries not in other
        int entryIndex = myHashToEntryIndex[i];
        int prevIndex = -1;
        while (entryIndex >= 0)
        {
          // entry is a copy taken before RemoveEntry rewrites the slot's NextEntryIndex to the
          // free-list link, so the walk below still follows the chain.
          var entry = myEntries[entryIndex];

          // prevIndex advances only past kept entries, because a removed entry is unlinked and its
          // predecessor now points at its successor.
          if (!bitArray[entryIndex])
            RemoveEntry(entryIndex, prevIndex);
          else
            prevIndex = entryIndex;

          entryIndex = entry.NextEntryIndex;
        }
      }
    }


    /// <summary>
    /// Against a JetHashSet with an equal comparer, the check reduces to equal counts plus
    /// containment of all of other's elements. Otherwise SetEqualsImpl is used.
    /// </summary>
    public bool SetEquals([NotNull] IEnumerable<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");
      if (ReferenceEquals(other, this))
        return true;

      var jetHashSet = other as JetHashSet<T>;
      if (jetHashSet != null && Equals(jetHashSet.Comparer, Comparer))
      {
        if (Count != jetHashSet.Count)
          return false;
        return CollectionContainsAll(this, jetHashSet);
      }

      return SetEqualsImpl(other);
    }


    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool SetEquals([NotNull] ChunkHashSet<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");
      if (ReferenceEquals(other, this))
        return true;

      if (Equals(other.Comparer, Comparer))
      {
        if (Count != other.Count)
          return false;
        return CollectionContainsAll(this, other);
      }

      return SetEqualsImpl(other);
    }

    /// <summary>
    /// Fails at the first element of other that is missing here. The bitmap counts distinct matched
    /// entries, so duplicates in other are not counted twice: for this = {a, b}, the sequence [a,
    /// a, b] finds 2 = Count and returns true, while [a, a] finds 1 and returns false.
    /// </summary>
    private bool SetEqualsImpl(IEnumerable<T> other)
    {
      var bitArray = new BitArray(myEntriesUsed, false);

      int entriesFound = 0;
      foreach (T element in other)
      {
        int index = GetEntryIndex(element);
        if (index < 0)
          return false;

        if (!bitArray[index])
        {
          bitArray.Set(index, true);
          entriesFound++;
        }
      }

      return entriesFound == Count;
    }


    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      return GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public ElementEnumerator GetEnumerator()
    {
      return new ElementEnumerator(this);
    }

    /// <summary>
    /// Walks every chain and removes the entries the predicate accepts, linking around them as
    /// IntersectWith does. Returns the number of entries removed.
    /// </summary>
    public int RemoveWhere([NotNull] Func<T, bool> predicate)
    {
      if (predicate == null)
        throw new ArgumentNullException("predicate");

      var removedCount = 0;
      for (var i = 0; i < myHashToEntryIndex.Length; i++)
      {
        var prevIndex = -1;
        var entryIndex = myHashToEntryIndex[i];
        while (entryIndex >= 0)
        {
          var entry = myEntries[entryIndex];
          if (predicate(entry.Element))
          {
            RemoveEntry(entryIndex, prevIndex);
            removedCount++;
          }
          else
            prevIndex = entryIndex;

          entryIndex = entry.NextEntryIndex;
        }
      }

      return removedCount;
    }


    public bool IsSubsetOf([NotNull] IEnumerable<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");

      // The empty set is a subset of anything.
      if (Count == 0 || ReferenceEquals(other, this))
        return true;

      var jetHashSet = other as JetHashSet<T>;
      if (jetHashSet != null && Equals(jetHashSet.Comparer, Comparer))
        return Count <= jetHashSet.Count && jetHashSet.IsSupersetOf((ChunkHashSet<T>) this);

      // Marks the entries of this set found in other; any live entry (HashCode >= 0) left unmarked
      // means this is not a subset.
      var bitArray = new BitArray(myEntriesUsed, false);
      foreach (T element in other)
      {
        int index = GetEntryIndex(element);
        if (index >= 0)
          bitArray.Set(index, true);
      }

      for (int i = 0; i < myEntriesUsed; i++)
      {
        if (myEntries[i].HashCode >= 0 && !bitArray[i])
          return false;
      }

      return true;
    }


    public bool IsSupersetOf([NotNull] IEnumerable<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");

      if (ReferenceEquals(other, this) || CollectionUtil.CanBeProvenEmptyFast(other))
        return true;
      return IsSupersetOfImpl(other);
    }


    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool IsSupersetOf([NotNull] ICollection<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");

      if (ReferenceEquals(other, this) || other.Count == 0)
        return true;
      return IsSupersetOfImpl(other);
    }


    [EditorBrowsable(EditorBrowsableState.Never)]
    public bool IsSupersetOf([NotNull] ChunkHashSet<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");

      if (ReferenceEquals(other, this) || other.Count == 0)
        return true;

      // With equal comparers, a larger other cannot be contained in this set, so containment is
      // not checked.
      if (IsGreaterSet(other))
        return false;

      return CollectionContainsAll(this, other);
    }

    private bool IsSupersetOfImpl(IEnumerable<T> other)
    {
      var set = other as ChunkHashSet<T>;
      if (set != null && IsGreaterSet(set))
        return false;

      return CollectionContainsAll(this, other);
    }

    /// <summary>
    /// Counts are comparable only under equal comparers, so a false result from this test proves
    /// nothing about containment.
    /// </summary>
    private bool IsGreaterSet([NotNull] ChunkHashSet<T> set)
    {
      return Comparer.Equals(set.Comparer) && set.Count > Count;
    }

    public bool Overlaps([NotNull] IEnumerable<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");

      // An empty set overlaps nothing, not even itself; a non-empty set overlaps itself.
      return Count != 0 && (ReferenceEquals(other, this) || other.Any(Contains));
    }

    private static bool CollectionContainsAll([NotNull] ICollection<T> collection, [NotNull] IEnumerable<T> other)
    {
      return other.All(collection.Contains);
    }


    public void ExceptWith([NotNull] IEnumerable<T> other)
    {
      if (other == null)
        throw new ArgumentNullException("other");

      if (Count == 0)
        return;

      // Clearing here instead of removing one element at a time avoids enumerating the set while
      // removing from it.
      if (ReferenceEquals(other, this))
      {
        Clear();
        return;
      }

      foreach (T element in other)
        Remove(element);
    }


    /// <summary>
    /// A negative prevIndex means the entry heads its chain, so the bucket (recomputed from the
    /// stored hash) is pointed past it. The slot is then marked -1 and pushed onto the free list.
    /// </summary>
    private void RemoveEntry(int entryIndex, int prevIndex)
    {
      ChunkArray<Entry>.Location entryLocation = myEntries.GetLocation(entryIndex);
      Entry entry = entryLocation.Array[entryLocation.Offset];
      if (prevIndex < 0)
      {
        var bucketLocation = myHashToEntryIndex.GetLocation(entry.HashCode % myHashToEntryIndex.Length);
        bucketLocation.Array[bucketLocation.Offset] = entry.NextEntryIndex;
      }
      else
      {
        var prevLocation = myEntries.GetLocation(prevIndex);
        prevLocation.Array[prevLocation.Offset].NextEntryIndex = entry.NextEntryIndex;
      }

      entryLocation.Array[entryLocation.Offset].HashCode = -1;
      entryLocation.Array[entryLocation.Offset].NextEntryIndex = myFirstFreeIndex;
      // Resetting the element keeps the freed slot from holding the removed object reachable.
      entryLocation.Array[entryLocation.Offset].Element = default(T);

      myFirstFreeIndex = entryIndex;
      myFreeCount++;
    }

    /// <summary>
    /// Returns -1 when the key is absent or the tables are not yet allocated.
    /// </summary>
    private int GetEntryIndex([CanBeNull] T key)
    {
      if (myHashToEntryIndex.Length > 0)
      {
        var hashCode = myComparer.GetHashCode(key) & 0x7FFFFFFF;
        var bucket = hashCode % myHashToEntryIndex.Length;

        for (var index = myHashToEntryIndex[bucket]; index >= 0; index = myEntries[index].NextEntryIndex)
          if (myEntries[index].HashCode == hashCode && myComparer.Equals(key, myEntries[index].Element))
            return index;
      }
      return -1;
    }

    /// <summary>
    /// Both tables get the same length, so a full entry table is the trigger for growth.
    /// </summary>
    private void Initialize(int capacity)
    {
      int prime = PrimeFinder.NextPrime(capacity);
      myHashToEntryIndex = new ChunkArray<int>(prime);
      myHashToEntryIndex.SetAll(-1);
      myEntries = new ChunkArray<Entry>(prime);
      myFirstFreeIndex = -1;
    }

    /// <summary>
    /// Resizes to fit myEntriesUsed. Because entries keep their indexes, freed slots below that
    /// mark stay in place and are not reclaimed.
    /// </summary>
    public void Compact()
    {
      if (myHashToEntryIndex.Length > 0)
        Resize(PrimeFinder.NextPrime(myEntriesUsed));
    }

    private void Expand()
    {
      // Doubles the used count before rounding: for 7 used slots, the new size is
      // PrimeFinder.NextPrime(14).
      Resize(PrimeFinder.NextPrime(myEntriesUsed * 2));
    }

    /// <summary>
    /// Entries keep their indexes; only the chains are rebuilt against a fresh bucket table. Freed
    /// slots are skipped, so their NextEntryIndex links still form an intact free list.
    /// </summary>
    private void Resize(int newCapacity)
    {
      var newHashToEntryIndex = new ChunkArray<int>(newCapacity);
      newHashToEntryIndex.SetAll(-1);
      myEntries.Resize(newCapacity);

      for (int i = 0; i < myEntriesUsed; i++)
      {
        var entryLocation = myEntries.GetLocation(i);
        if (entryLocation.Array[entryLocation.Offset].HashCode < 0)
          continue;
        int bucket = entryLocation.Array[entryLocation.Offset].HashCode % newCapacity;

        var hashToIndexLocation = newHashToEntryIndex.GetLocation(bucket);
        entryLocation.Array[entryLocation.Offset].NextEntryIndex = hashToIndexLocation.Array[hashToIndexLocation.Offset];

        hashToIndexLocation.Array[hashToIndexLocation.Offset] = i;
      }
      myHashToEntryIndex = newHashToEntryIndex;
    }

    [NotNull]
    public T[] ToArray()
    {
      var array = new T[Count];
      CopyTo(array);
      return array;
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto)]
    public struct ElementEnumerator : IEnumerator<T>, IDisposable
    {
      private readonly ChunkHashSet<T> myHashSet;
      /// <summary>
      /// Snapshot of the set's version, compared on each MoveNext and Reset so that changes made
      /// through Add, Remove or Clear are detected.
      /// </summary>
      private readonly int myVersion;
      private ChunkArray<Entry>.Enumerator myEnumerator;

      internal ElementEnumerator(ChunkHashSet<T> hashSet)
      {
        myHashSet = hashSet;
        myVersion = hashSet.myVersion;
        myEnumerator = myHashSet.myEntries.GetEnumerator();
      }

      public bool MoveNext()
      {
        if (myVersion != myHashSet.myVersion)
          throw new InvalidOperationException("Collection has been modified");

        // Walks slots in index order and skips freed slots (HashCode -1).
        while (myEnumerator.MoveNext())
        {
          // Slots at or past myEntriesUsed are unused capacity, so reaching it ends the walk.
          if (myEnumerator.Index == myHashSet.myEntriesUsed)
            return false;

          Entry entry = myEnumerator.Current;
          if (entry.HashCode >= 0)
            return true;
        }

        return false;
      }

      [NotNull]
      public T Current
      {
        // Meaningful only after MoveNext has returned true.
        get { return myEnumerator.Current.Element; }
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
        if (myVersion != myHashSet.myVersion)
          throw new InvalidOperationException("Collection has been modified");
        myEnumerator.Reset();
      }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct Entry
    {
      /// <summary>
      /// Non-negative masked hash for a live entry, or -1 for a freed slot.
      /// </summary>
      public int HashCode;
      /// <summary>
      /// Links to the next entry in the bucket's chain or, for a freed slot, the next free slot; -1
      /// ends either list.
      /// </summary>
      public int NextEntryIndex;
      public T Element;
    }

  }

}
