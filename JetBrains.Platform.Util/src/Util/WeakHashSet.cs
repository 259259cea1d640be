using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util {
  /// <summary>
  /// Provides weak hash set implementation with arrays.
  /// Dead items are removed lazily: while enumerating, when met during a lookup,
  /// or when <see cref="Sweep()"/> is called.
  /// </summary>
  [SuppressMessage("Naming", "CA1710:IdentifiersShouldHaveCorrectSuffix", Justification = "Mimic name of generic HashSet.")]
  public class WeakHashSet<T> : IEnumerable<T>, IDisposable where T : class {
    /// <summary>
    /// Captures the set's version; Add, Remove or Clear after that make MoveNext and Reset throw.
    /// </summary>
    [Serializable]
    [StructLayout(LayoutKind.Auto)]
    public struct ElementEnumerator : IEnumerator<T> {
      private readonly WeakHashSet<T> myHashSet;
      private readonly int myVersion;
      private int myIndex;
      private T myCurrent;

      internal ElementEnumerator(WeakHashSet<T> hashSet) {
        myHashSet = hashSet;
        myVersion = hashSet.myVersion;
        myIndex = 0;
        myCurrent = default(T);
      }

      public bool MoveNext() {
        if (myVersion != myHashSet.myVersion) {
          throw new InvalidOperationException("Collection has been modified");
        }
        Entry[] entriesLocal = myHashSet.myEntries;
        while (myIndex < myHashSet.myEntriesUsed) {
          if (entriesLocal[myIndex].Allocated) {
            var target = entriesLocal[myIndex].Element;
            if (target != null) {
              myCurrent = target;
              myIndex++;
              return true;
            } else {
              // RemoveEntry leaves myVersion unchanged, so dropping dead entries here does not
              // invalidate this or other enumerators.
              myHashSet.RemoveEntry(myIndex);
            }
          }
          myIndex++;
        }
        // One past myEntriesUsed marks the end; together with index 0 meaning not started, it
        // makes Current throw.
        myIndex = myHashSet.myEntriesUsed + 1;
        myCurrent = default(T);
        return false;
      }

      public T Current {
        get {
          if (myIndex == 0 || (myIndex == myHashSet.myEntriesUsed + 1)) {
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
        if (myVersion != myHashSet.myVersion) {
          throw new InvalidOperationException("Collection has been modified");
        }

        myIndex = 0;
        myCurrent = default(T);
      }
    }
    
    [StructLayout(LayoutKind.Auto)]
    private struct Entry {
      private WeakHolder<T> myElementHolder;
      /// <summary>
      /// Stored codes are masked to be non-negative, so -1 can never collide with a real hash.
      /// </summary>
      public int HashCode; // -1 means empty slot
      public int NextEntryIndex; // -1 means end of chain
      public int PrevEntryIndex; // -1 means start of chain

      public T Element {
        get { return myElementHolder.Target; }
        set {
          // Free any old handle before replacing it, so reusing a slot does not leak a GCHandle.
          if (myElementHolder.Allocated) myElementHolder.Dispose();
          myElementHolder = new WeakHolder<T>(value);
        }
      }

      public bool Allocated {
        // Free slots carry HashCode -1, so they count as unallocated even if a handle lingers.
        get { return HashCode >= 0 && myElementHolder.Allocated; }
      }

      public void Dispose() {
        myElementHolder.Dispose();
      }
    }
    
    private readonly IEqualityComparer<T> myComparer;
    private Entry[] myEntries;
    private int myEntriesUsed;
    /// <summary>
    /// Freed slots form a singly linked free list through NextEntryIndex.
    /// </summary>
    private int myFirstFreeIndex; // -1 if no free elements exist.
    private int myFreeCount;
    /// <summary>
    /// Bucket i holds the head entry index of the chain for hashes where hashCode % length == i.
    /// </summary>
    private int[] myHashToEntryIndex; // -1 means no element exists
    /// <summary>
    /// Bumped only by Add, Remove and Clear; lazy removal of dead entries leaves it unchanged.
    /// </summary>
    private int myVersion;

    [NotNull] private static readonly Statistics Statistics =
      Statistics.Allocate($"Collections.{nameof(WeakHashSet<T>)}.<{typeof(T).Name}>");

    /// <summary>
    /// Initializes new instance of <see cref="WeakHashSet{T}"/>.
    /// </summary>
    public WeakHashSet()
      : this(0, null) {
    }

    /// <summary>
    /// Initializes new instance of <see cref="WeakHashSet{T}"/>
    /// and adds elements from provided <see cref="IEnumerable{T}"/>.
    /// </summary>
    public WeakHashSet(IEnumerable<T> enumerable)
      : this(enumerable, null) {
    }

    /// <summary>
    /// Initializes new instance of <see cref="WeakHashSet{T}"/>
    /// that uses provided comparer.
    /// </summary>
    public WeakHashSet(IEqualityComparer<T> comparer)
      : this(0, comparer) {
    }

    /// <summary>
    /// Initializes new instance of <see cref="WeakHashSet{T}"/>
    /// with initial specified capacity.
    /// </summary>
    public WeakHashSet(int capacity)
      : this(capacity, null) {
    }

    /// <summary>
    /// Initializes new set with provided <see cref="IEnumerable{T}"/> and comparer. 
    /// </summary>
    public WeakHashSet(IEnumerable<T> enumerable, IEqualityComparer<T> comparer)
      : this(0, comparer) {
      if (enumerable == null) {
        throw new ArgumentNullException("enumerable");
      }
      // to avoid excess resizes first set the capacity.
      int capacity;
      // Sizes the table up front only when the count is cheap to get; otherwise Add grows it by
      // Resize.
      if (CollectionUtil.TryGetFastCount(enumerable, out capacity)) {
        Initialize(capacity);
      }
      
      // to avoid changes in original enumerable
      foreach (T item in enumerable) {
        // Add rejects null, so a null in the source throws midway through construction.
        Add(item);
      }
    }

    /// <summary>
    /// Initializes new set with provided <see cref="IEnumerable{T}"/> and comparer. 
    /// </summary>
    [EditorBrowsable(EditorBrowsableState.Never)]
    public WeakHashSet(ICollection<T> enumerable, IEqualityComparer<T> comparer)
      : this(0, comparer) {
      if (enumerable == null) {
        throw new ArgumentNullException("enumerable");
      }
      // to avoid excess resizes first set the capacity.
      Initialize(enumerable.Count);
      
      // to avoid changes in original enumerable
      foreach (var item in enumerable) {
        Add(item);
      }
    }

    /// <summary>
    /// Initializes new set with provided initial capacity and comparer. 
    /// </summary>
    public WeakHashSet(int capacity, IEqualityComparer<T> comparer) {
      if (capacity < 0) {
        throw new ArgumentOutOfRangeException("capacity");
      }
      if (capacity > 0) {
        // Capacity 0 defers allocating the tables until the first Add.
        Initialize(capacity);
      }
      if (comparer == null) {
        comparer = EqualityComparer<T>.Default;
      }
      myComparer = comparer;
    }

    /// <summary>
    /// Gets the <see cref="IEqualityComparer{T}"/> that is used to determine equality of keys for hash set.
    /// </summary>
    public IEqualityComparer<T> Comparer {
      get { return myComparer; }
    }

    /// <summary>
    /// Gets the number of occupied entries in the set.
    /// It also counts dead items that haven't been removed yet.
    /// </summary>
    /// <remarks> Use it only for unit tests and debug purposes </remarks>
    public int Capacity {
      get {
        // Includes dead entries not yet removed; e.g. 10 slots used with 3 on the free list gives
        // 7.
        return myEntriesUsed - myFreeCount;
      }
    }

    #region IEnumerable implementation

    IEnumerator<T> IEnumerable<T>.GetEnumerator() {
      return new ElementEnumerator(this);
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return new ElementEnumerator(this);
    }

    #endregion

    /// <summary> Adds item to set. </summary>
    /// <returns>
    /// true, if item was added. 
    /// false, if item was already in the set.
    /// </returns>
    public bool Add(T key) {
      if (key == null) {
        throw new ArgumentNullException("key");
      }
      if (myHashToEntryIndex == null) {
        Initialize(0);
      }
      // Clears the sign bit, so the hash is never -1 and the bucket index is non-negative; e.g. -5
      // gives 2147483643, which lands in bucket 4 of 7.
      var hashCode = myComparer.GetHashCode(key) & 0x7FFFFFFF;
      var targetIndex = hashCode % myHashToEntryIndex.Length;
      var entryIndex = myHashToEntryIndex[targetIndex];
      while (entryIndex >= 0) {
        // Read the link before comparing, because the comparison may free this entry and reuse
        // NextEntryIndex for the free list.
        var nextEntryIndex = myEntries[entryIndex].NextEntryIndex;
        if (myEntries[entryIndex].HashCode == hashCode
          && CompareKeyRemoveIfDead(key, entryIndex)) {
          return false;
        }
        entryIndex = nextEntryIndex;
      }
      // key not found, therefore we need to add it
      // when the entries are full, sweep dead items first,
      // so that freed slots are reused before resizing
      if (myEntriesUsed == myEntries.Length && myFreeCount == 0) {
        // Sweep runs only when storage is full with no free slots; any slots it frees are reused
        // below instead of resizing.
        Sweep();
      }
      int newEntryIndex;
      if (myFreeCount > 0) {
        // there is free slot in the middle of the used slots
        // we need to reuse it
        newEntryIndex = myFirstFreeIndex;
        // Pops the head of the free list.
        myFirstFreeIndex = myEntries[myFirstFreeIndex].NextEntryIndex;
        myFreeCount--;
      } else {
        if (myEntriesUsed == myEntries.Length) {
          Resize();
          // The bucket count changed, so the bucket for this hash must be recomputed.
          targetIndex = hashCode % myHashToEntryIndex.Length;
        }
        newEntryIndex = myEntriesUsed;
        myEntriesUsed++;
      }
      // now create an entry
      myEntries[newEntryIndex].HashCode = hashCode;
      // adjust head of chain
      myEntries[newEntryIndex].NextEntryIndex = myHashToEntryIndex[targetIndex];
      // The new entry becomes the chain head, and the old head's back link points to it.
      myEntries[newEntryIndex].PrevEntryIndex = -1;
      if (myHashToEntryIndex[targetIndex]>=0) {
        myEntries[myHashToEntryIndex[targetIndex]].PrevEntryIndex = newEntryIndex;
      }
      // create entry
      myEntries[newEntryIndex].Element = key;
      // form 2 way linked-list before entry index
      myHashToEntryIndex[targetIndex] = newEntryIndex;
      ++myVersion;
      return true;
    }


    /// <summary>
    /// Removes specified item from the set. 
    /// </summary>
    /// <returns>
    /// true, if successfully removed
    /// false, otherwise
    /// </returns>
    public bool Remove(T key) {
      if (key == null) {
        throw new ArgumentNullException("key");
      }
      if (myHashToEntryIndex != null) {
        // get hash and bucket where it should be located
        var hashCode = myComparer.GetHashCode(key) & 0x7FFFFFFF;
        var targetIndex = hashCode % myHashToEntryIndex.Length;
        // go thru collection until elem is found
        for (var entryIndex = myHashToEntryIndex[targetIndex]; entryIndex >= 0; ) {
          var entry = myEntries[entryIndex];
          var nextEntryIndex = entry.NextEntryIndex;
          if (entry.HashCode == hashCode && CompareKeyRemoveIfDead(key, entryIndex)) {
            // A true result means the entry was live and matched, so it is still linked and can be
            // unlinked.
            RemoveEntry(entryIndex);
            ++myVersion;
            return true;
          }
          entryIndex = nextEntryIndex;
        }
      }
      return false;
    }
   
    /// <summary>
    /// Clears tha hash set, removes all elements, constructs it back to initial state.
    /// </summary>
    public void Clear() {
      // Nothing to do if no slot was ever used; this also skips the tables when they were never
      // allocated.
      if (myEntriesUsed > 0) {
        for (int i = 0; i < myHashToEntryIndex.Length; i++) {
          myHashToEntryIndex[i] = -1;
        }
        for (int i = 0; i < myEntries.Length; i++) {
          // Each live handle must be freed before the array is wiped, or the GCHandles would leak.
          if (myEntries[i].Allocated) { myEntries[i].Dispose(); }
        }
        Array.Clear(myEntries, 0, myEntries.Length);
        myFirstFreeIndex = -1;
        myEntriesUsed = 0;
        myFreeCount = 0;
        myVersion++;
      }
    }

    /// <summary>
    /// Checks whether hash set contains provided object.
    /// </summary>
    /// <returns>
    /// true if the hash set contains object,
    /// false otherwise
    /// </returns>
    public bool Contains(T key) {
      // FindEntry throws on a null key and may remove dead entries it meets along the chain.
      return FindEntry(key) >= 0;
    }


    /// <summary>
    /// Removes dead references from the set.
    /// </summary>
    public void Sweep() {
      // Removal does not bump myVersion, so sweeping leaves open enumerators valid.
      var entriesUsed = myEntriesUsed;
      for (var entryIndex = 0; entryIndex < entriesUsed; entryIndex++) {
        if (myEntries[entryIndex].Allocated) {
          var target = myEntries[entryIndex].Element;
          if (target == null) {
            RemoveEntry(entryIndex);
          }
        }
      }
    }

    /// <summary>
    /// Disposes the object, which clears the <see cref="WeakHashSet{T}"/> and suppresses finalizer. 
    /// </summary>
    public void Dispose() {
      Clear();
      // Clear has already freed every handle, so the finalizer has nothing left to do.
      GC.SuppressFinalize(this);
    }

    public ElementEnumerator GetEnumerator() {
      return new ElementEnumerator(this);
    }

    /// <summary>
    /// Finalizer, which clears the object.
    /// </summary>
    ~WeakHashSet() {
      // Frees the remaining GCHandles when Dispose was never called.
      Clear();
    }

    #region internals
    
    private void RemoveEntry(int entryIndex) {
      // A copy of the old links, taken before the slot is overwritten below.
      var oldEntry = myEntries[entryIndex];
      // fix hash chain
      if (oldEntry.PrevEntryIndex < 0)
        myHashToEntryIndex[oldEntry.HashCode % myHashToEntryIndex.Length] = oldEntry.NextEntryIndex;
      else
        myEntries[oldEntry.PrevEntryIndex].NextEntryIndex = oldEntry.NextEntryIndex;
      if (oldEntry.NextEntryIndex >= 0)
        myEntries[oldEntry.NextEntryIndex].PrevEntryIndex = oldEntry.PrevEntryIndex;
      
      // adjust free index. Order of modifications is important here
      myEntries[entryIndex].HashCode = -1;
      // int.MinValue marks a slot on the free list, distinct from -1, which marks a chain head.
      myEntries[entryIndex].PrevEntryIndex = int.MinValue;
      myEntries[entryIndex].NextEntryIndex = myFirstFreeIndex;
      // The handle is freed only after the slot has been unlinked from its chain.
      myEntries[entryIndex].Dispose();
      
      // The freed slot becomes the free-list head, so Add reuses the most recently freed slot
      // first.
      myFirstFreeIndex = entryIndex;
      myFreeCount++;
    }

    private bool CompareKeyRemoveIfDead(T key, int entryIndex) {
      if (!myEntries[entryIndex].Allocated) {
        // Bucket chains only ever hold allocated entries; reaching a free slot here means chains
        // and the free list are mixed.
        throw new InvalidOperationException("Shouldn't compare keys for unallocated entries");
      }
      
      var target = myEntries[entryIndex].Element;
      if (target == null) {
        // Lookups remove dead entries as a side effect without bumping myVersion.
        RemoveEntry(entryIndex);
        return false;
      }
      return myComparer.Equals(target, key);
    }

    private int FindEntry(T key) {
      if (key == null) {
        throw new ArgumentNullException("key");
      }
      if (myHashToEntryIndex != null) {
        var hashCode = myComparer.GetHashCode(key) & 0x7FFFFFFF;
        for (int entryIndex = myHashToEntryIndex[hashCode % myHashToEntryIndex.Length]; 
             entryIndex >= 0; ) {
          var nextEntryIndex = myEntries[entryIndex].NextEntryIndex;
          if (myEntries[entryIndex].HashCode == hashCode &&
              CompareKeyRemoveIfDead(key, entryIndex)) {
            return entryIndex;
          }
          entryIndex = nextEntryIndex;
        }

      }
      return -1;
    }

    private void Initialize(int capacity) {
      // The bucket table and entry array share one size, so at most one entry exists per bucket
      // before a resize.
      int newSize = PrimeFinder.NextPrime(capacity);
      myHashToEntryIndex = new int[newSize];
      for (int i = 0; i < myHashToEntryIndex.Length; i++) {
        myHashToEntryIndex[i] = -1;
      }
      myEntries = new Entry[newSize];
      myFirstFreeIndex = -1;
    }

    /// <summary>
    /// Reached only with no free slots, so every used entry is in a chain and is rehashed without
    /// checks.
    /// </summary>
    private void Resize() {
      int newSize = PrimeFinder.NextPrime(2*myEntriesUsed);
      var newHashToEntryIndex = new int[newSize];
      for (int i = 0; i < newHashToEntryIndex.Length; i++) {
        newHashToEntryIndex[i] = -1;
      }
      var newEntries = new Entry[newSize];
      // The copied structs carry the GCHandles into the new array; the old array is dropped
      // without freeing them.
      Array.Copy(myEntries, 0, newEntries, 0, myEntriesUsed);
      for (int i = 0; i < myEntriesUsed; i++) {
        var bucket = newEntries[i].HashCode % newSize;
        newEntries[i].NextEntryIndex = newHashToEntryIndex[bucket];
        newEntries[i].PrevEntryIndex = -1;
        if (newHashToEntryIndex[bucket]>=0) {
          newEntries[newHashToEntryIndex[bucket]].PrevEntryIndex = i;
        }
        newHashToEntryIndex[bucket] = i;
      }
      myHashToEntryIndex = newHashToEntryIndex;
      myEntries = newEntries;
    }

    #endregion
  }
}
