/*
 * Implements a hash dictionary whose keys are kept in WeakHolder instances and whose values are
 * stored directly in the slot. Any entry whose key reads back as null is treated as dead. Entries
 * live in one array and are chained per bucket through doubly linked NextEntryIndex/PrevEntryIndex
 * links. Freed slots form a singly linked free list through NextEntryIndex. Lookups, inserts,
 * removals, ContainsValue and the enumerators purge the dead entries they meet through
 * RemoveEntry, and Insert sweeps the whole table before deciding to grow it. A version counter
 * bumped by Insert, Remove and Clear lets the pair, key and value enumerators detect changes made
 * after they were created.
 */
namespace JetBrains.Util
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using System.Runtime.InteropServices;
    using DataStructures;

    /// <summary>
    /// TKey is limited to reference types so that a null key can mark a dead entry; every public
    /// keyed call rejects a null key with ArgumentNullException.
    /// </summary>
    public class WeakToStrongDictionary<TKey, TValue> : IEnumerable<KeyValuePair<TKey, TValue>>, IEnumerable, IDisposable
        where TKey : class
    {
        /// <summary>
        /// As a static field of a generic class this exists once per closed generic type, and its
        /// name embeds both type names, e.g. &lt;String,Int32&gt; for string keys and int values.
        /// </summary>
        private static readonly Statistics Statistics =
            Statistics.Allocate(string.Format("Collections.WeakToStrongDictionary.<{0},{1}>", typeof(TKey).Name, typeof(TValue).Name));

        private readonly IEqualityComparer<TKey> myComparer;
        /// <summary>
        /// Slot storage whose length always equals the bucket count; each slot below myEntriesUsed
        /// is live, dead but not yet purged, or on the free list.
        /// </summary>
        private Entry[] myEntries;
        /// <summary>
        /// High-water mark: slots at or above it have not been handed out since creation or the
        /// last Clear, so new slots are appended here when the free list is empty.
        /// </summary>
        private int myEntriesUsed;
        /// <summary>
        /// Head of the free list threaded through NextEntryIndex, or -1 when there is none.
        /// </summary>
        private int myFirstFreeIndex;
        private int myFreeCount;
        /// <summary>
        /// Bucket heads: each element holds the slot index of the first entry in that bucket's
        /// chain, or -1; stays null until the first Initialize.
        /// </summary>
        private int[] myHashToEntryIndex;
        private KeyCollection myKeys;
        private ValueCollection myValues;
        /// <summary>
        /// Bumped by Insert, Remove and Clear but not by RemoveEntry, so purging dead entries never
        /// invalidates running enumerators.
        /// </summary>
        private int myVersion;

        public WeakToStrongDictionary()
            : this(0, null)
        {
        }

        public WeakToStrongDictionary(IDictionary<TKey, TValue> dictionary)
            : this(dictionary, null)
        {
        }

        public WeakToStrongDictionary(IEqualityComparer<TKey> comparer)
            : this(0, comparer)
        {
        }

        public WeakToStrongDictionary(int capacity)
            : this(capacity, null)
        {
        }

        public WeakToStrongDictionary(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer)
            : this((dictionary != null) ? dictionary.Count : 0, comparer)
        {
            if (dictionary == null)
                throw new ArgumentNullException("dictionary");

            foreach (var kvp in dictionary)
                Add(kvp.Key, kvp.Value);
        }

        public WeakToStrongDictionary(int capacity, IEqualityComparer<TKey> comparer)
        {
            if (capacity < 0)
                throw new ArgumentOutOfRangeException("capacity");

            if (capacity > 0)
                Initialize(capacity);

            myComparer = comparer ?? EqualityComparer<TKey>.Default;
        }

        public IEqualityComparer<TKey> Comparer
        {
            get { return myComparer; }
        }

        public KeyCollection Keys
        {
            // Created on first access and cached; the view reads the dictionary live and holds no
            // copy.
            get { return myKeys ?? (myKeys = new KeyCollection(this)); }
        }

        public ValueCollection Values
        {
            get { return myValues ?? (myValues = new ValueCollection(this)); }
        }

        public int Capacity
        {
            // Slots handed out minus freed slots, which counts live entries plus dead ones not yet
            // purged; e.g. 10 slots used with 3 freed gives 7.
            get { return myEntriesUsed - myFreeCount; }
        }

        public void Add(TKey key, TValue value)
        {
            Insert(key, value, true);
        }

        public bool Remove(TKey key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            if (myHashToEntryIndex != null)
            {
                // Masking off the sign bit keeps the hash non-negative, so the modulo yields a
                // valid bucket and -1 stays free to mark freed slots; e.g. -5 masks to 2147483643.
                int hash = myComparer.GetHashCode(key) & Int32.MaxValue;
                int index = hash % myHashToEntryIndex.Length;
                int next;
                for (int i = myHashToEntryIndex[index]; i >= 0; i = next)
                {
                    Entry entry = myEntries[i];
                    // The successor is read before the comparison because CompareKeyRemoveIfDead
                    // may free this slot and overwrite its NextEntryIndex with the free-list link.
                    next = entry.NextEntryIndex;
                    // Stored hashes are compared first so the comparer only runs on likely
                    // matches; dead entries met along the way are purged as a side effect.
                    if (entry.HashCode == hash && CompareKeyRemoveIfDead(key, i))
                    {
                        RemoveEntry(i);
                        myVersion ++;
                        return true;
                    }
                }
            }

            return false;
        }

        public void Clear()
        {
            // A table that never handed out a slot, including one never initialized, is left as
            // is, so the arrays below are known to exist.
            if (myEntriesUsed > 0)
            {
                for (int i = 0; i < myHashToEntryIndex.Length; i++)
                    myHashToEntryIndex[i] = -1;

                // Holders are disposed before Array.Clear wipes the structs, because after the
                // wipe they can no longer be reached to dispose them.
                for (int i = 0; i < myEntries.Length; i++)
                    if (myEntries[i].Allocated)
                        myEntries[i].Dispose();

                Array.Clear(myEntries, 0, myEntries.Length);

                // With the free list emptied and the high-water mark reset, the next Insert
                // appends from slot 0 again.
                myFirstFreeIndex = -1;
                myEntriesUsed = 0;
                myFreeCount = 0;
                myVersion ++;
            }
        }

        public bool ContainsKey(TKey key)
        {
            return FindEntry(key) >= 0;
        }

        public bool ContainsValue(TValue value)
        {
            // For a null value the scan checks only Allocated and the stored value; it does not
            // read the key or purge anything.
            if (value == null)
            {
                for (int i = 0; i < myEntriesUsed; i++)
                    if (myEntries[i].Allocated && myEntries[i].Value == null)
                        return true;

                return false;
            }

            IEqualityComparer<TValue> comparer = EqualityComparer<TValue>.Default;
            // Scans the used range in slot order; removing a dead entry leaves myEntriesUsed, and
            // so the loop bound, unchanged.
            for (int i = 0; i < myEntriesUsed; i++)
            {
                if (myEntries[i].Allocated)
                {
                    TKey entryKey = myEntries[i].Key;
                    if (entryKey != null)
                    {
                        if (comparer.Equals(myEntries[i].Value, value))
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

        public TValue this[TKey key]
        {
            get
            {
                int index = FindEntry(key);

                if (index < 0)
                    throw new KeyNotFoundException();

                return myEntries[index].Value;
            }
            // Goes through Insert with add false, so an existing live key has its value replaced
            // instead of throwing.
            set { Insert(key, value, false); }
        }

        public bool TryGetValue(TKey key, out TValue value)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            int index = FindEntry(key);
            if (index >= 0)
            {
                value = myEntries[index].Value;
                return true;
            }

            value = default(TValue);

            return false;
        }

        public void Sweep()
        {
            // Purges every dead entry in the used range; the loop bound is stable because
            // RemoveEntry never changes myEntriesUsed.
            for (int i = 0; i < myEntriesUsed; ++i)
            {
                if (myEntries[i].Allocated)
                {
                    TKey key = myEntries[i].Key;
                    if (key == null)
                        RemoveEntry(i);
                }
            }
        }

        public void Dispose()
        {
            Clear();
            GC.SuppressFinalize(this);
        }

        #region Enumeration

        IEnumerator<KeyValuePair<TKey, TValue>> IEnumerable<KeyValuePair<TKey, TValue>>.GetEnumerator()
        {
            return new PairEnumerator(this);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return new PairEnumerator(this);
        }

        /// <summary>
        /// The public overload returns the struct, so foreach over the dictionary uses it directly
        /// without boxing.
        /// </summary>
        public PairEnumerator GetEnumerator()
        {
            return new PairEnumerator(this);
        }

        #endregion

        /// <summary>
        /// Runs Clear so key holders still allocated are disposed when the dictionary is collected
        /// without Dispose having been called.
        /// </summary>
        ~WeakToStrongDictionary()
        {
            Clear();
        }

        private void RemoveEntry(int entryIndex)
        {
            // A copy is taken so the original links stay readable while the slot's own fields are
            // rewritten below.
            var entry = myEntries[entryIndex];

            // Unlinks from the doubly linked chain: the predecessor's NextEntryIndex is patched,
            // or the bucket head when this entry is first.
            if (entry.PrevEntryIndex >= 0)
            {
                myEntries[entry.PrevEntryIndex].NextEntryIndex = entry.NextEntryIndex;
            }
            else
            {
                // The bucket comes from the stored hash, since the key itself may already be gone.
                myHashToEntryIndex[entry.HashCode % myHashToEntryIndex.Length] = entry.NextEntryIndex;
            }

            if (entry.NextEntryIndex >= 0)
            {
                myEntries[entry.NextEntryIndex].PrevEntryIndex = entry.PrevEntryIndex;
            }

            // HashCode -1 makes Allocated false, PrevEntryIndex Int32.MinValue marks the slot as
            // in no chain, and NextEntryIndex links it in front of the free list.
            myEntries[entryIndex].HashCode = -1;
            myEntries[entryIndex].PrevEntryIndex = Int32.MinValue;
            myEntries[entryIndex].NextEntryIndex = myFirstFreeIndex;
            // Clearing the value drops the dictionary's reference to it before the key holder is
            // disposed.
            myEntries[entryIndex].Value = default(TValue);
            myEntries[entryIndex].Dispose();

            myFirstFreeIndex = entryIndex;
            myFreeCount ++;
        }

        private bool CompareKeyRemoveIfDead(TKey key, int entryIndex)
        {
            // Callers reach this only by walking bucket chains, which hold only allocated entries,
            // so an unallocated one means the chain links are inconsistent.
            if (!myEntries[entryIndex].Allocated)
                throw new InvalidOperationException("Shouldn't compare keys for unallocated entries");

            var entryKey = myEntries[entryIndex].Key;
            // A key that reads back as null is purged here and reported as no match, so callers
            // must have read NextEntryIndex before calling.
            if (entryKey == null)
            {
                RemoveEntry(entryIndex);
                return false;
            }
            return myComparer.Equals(entryKey, key);
        }

        /// <summary>
        /// Returns the slot index of the live entry equal to key, or -1, purging dead entries in
        /// that key's bucket chain on the way.
        /// </summary>
        private int FindEntry(TKey key)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            if (myHashToEntryIndex != null)
            {
                int hashCode = myComparer.GetHashCode(key) & Int32.MaxValue;
                int index = hashCode % myHashToEntryIndex.Length;
                int next;
                for (int i = myHashToEntryIndex[index]; i >= 0; i = next)
                {
                    next = myEntries[i].NextEntryIndex;
                    if (myEntries[i].HashCode == hashCode)
                    {
                        if (CompareKeyRemoveIfDead(key, i))
                        {
                            return i;
                        }
                    }
                }
            }
            return -1;
        }

        /// <summary>
        /// Both arrays get the same size, the one PrimeFinder.NextPrime returns for capacity, so
        /// slot count and bucket count always match.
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

        private void Insert(TKey key, TValue value, bool add)
        {
            if (key == null)
                throw new ArgumentNullException("key");

            // The first insertion into a dictionary built without capacity creates the table
            // lazily, sized by NextPrime for 0.
            if (myHashToEntryIndex == null)
                Initialize(0);

            int hashCode = myComparer.GetHashCode(key) & Int32.MaxValue;
            int targetBucket = hashCode % myHashToEntryIndex.Length;
            int next;
            for (int i = myHashToEntryIndex[targetBucket]; i >= 0; i = next)
            {
                // Read before the comparison, as in Remove, because a dead entry found here is
                // freed and its link rewritten.
                next = myEntries[i].NextEntryIndex;
                if (myEntries[i].HashCode == hashCode)
                {
                    {
                        if (CompareKeyRemoveIfDead(key, i))
                        {
                            // add is true for Add and false for the indexer setter: Add throws on
                            // a live duplicate, while the setter replaces only the value and keeps
                            // the existing key holder.
                            if (add)
                            {
                                throw new ArgumentException("An item with the same key has already been added.");
                            }
                            else
                            {
                                myEntries[i].Value = value;
                                myVersion ++;
                                return;
                            }
                        }
                    }
                }
            }

            // we don't want to resize the table, if it can be compacted

            if (myEntriesUsed == myEntries.Length && myFreeCount == 0)
            {
                // When every slot is taken and none is free, dead entries are swept into the free
                // list first; if any are found the new entry reuses one instead of growing the
                // table.
                Sweep();
            }

            int index;
            // Freed slots are reused before appending, popping the head of the free list.
            if (myFreeCount > 0)
            {
                index = myFirstFreeIndex;
                myFirstFreeIndex = myEntries[index].NextEntryIndex;
                myFreeCount --;
            }
            else
            {
                // Growth happens only with an empty free list, so every slot below myEntriesUsed
                // is live or dead and still holds a non-negative hash, which Resize relies on.
                if (myEntriesUsed == myEntries.Length)
                {
                    Resize();
                    // The bucket count changed, so the bucket must be recomputed; e.g. hash 17 is
                    // in bucket 3 of 7 but bucket 6 of 11.
                    targetBucket = hashCode % myHashToEntryIndex.Length;
                }
                index = myEntriesUsed;
                myEntriesUsed ++;
            }

            // The new entry becomes the head of its bucket chain, and the old head's
            // PrevEntryIndex is pointed back at it.
            myEntries[index].HashCode = hashCode;
            myEntries[index].NextEntryIndex = myHashToEntryIndex[targetBucket];
            myEntries[index].PrevEntryIndex = -1;
            if (myHashToEntryIndex[targetBucket] >= 0)
                myEntries[myHashToEntryIndex[targetBucket]].PrevEntryIndex = index;

            // The Key setter disposes any holder left in a reused slot before wrapping the new
            // key.
            myEntries[index].Key = key;
            myEntries[index].Value = value;
            myHashToEntryIndex[targetBucket] = index;
            myVersion ++;
        }

        private void Resize()
        {
            // The new size is what NextPrime returns for twice the used slots; e.g. 7 used slots
            // ask for at least 14.
            int prime = PrimeFinder.NextPrime(myEntriesUsed*2);
            var newHashToEntryIndex = new int[prime];
            for (int i = 0; i < newHashToEntryIndex.Length; i++)
                newHashToEntryIndex[i] = -1;

            var newEntries = new Entry[prime];
            // Only the used range is copied; the structs carry their key holders over, so the old
            // array is dropped without disposing them.
            Array.Copy(myEntries, 0, newEntries, 0, myEntriesUsed);

            // Chains are rebuilt from scratch by prepending each slot to its new bucket, so within
            // a bucket higher slot indexes come first.
            for (int i = 0; i < myEntriesUsed; i++)
            {
                int bucket = newEntries[i].HashCode % prime;
                newEntries[i].NextEntryIndex = newHashToEntryIndex[bucket];
                newEntries[i].PrevEntryIndex = -1;
                if (newHashToEntryIndex[bucket] >= 0)
                    newEntries[newHashToEntryIndex[bucket]].PrevEntryIndex = i;
                newHashToEntryIndex[bucket] = i;
            }

            myHashToEntryIndex = newHashToEntryIndex;
            myEntries = newEntries;
        }

        /// <summary>
        /// One table slot: the masked hash, chain or free-list links and the value, with the key
        /// reached through a WeakHolder.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        private struct Entry
        {
            private WeakHolder<TKey> myKeyHolder;
            public TKey Key
            {
                get
                {
                    // A null result here is what the dictionary treats as a dead entry.
                    return myKeyHolder.Target;
                }
                set
                {
                    // Disposing the previous holder first keeps a reused slot from leaving its old
                    // holder allocated.
                    if (myKeyHolder.Allocated) myKeyHolder.Dispose();
                    myKeyHolder = new WeakHolder<TKey>(value);
                }
            }

            /// <summary>
            /// Needs both a non-negative hash and an allocated holder; RemoveEntry sets the hash to
            /// -1, so freed slots never count.
            /// </summary>
            public bool Allocated { get { return HashCode >= 0 && myKeyHolder.Allocated; } }

            public void Dispose()
            {
                myKeyHolder.Dispose();
            }

            public int HashCode;
            public int NextEntryIndex;
            public int PrevEntryIndex;
            public TValue Value;
        }

        /// <summary>
        /// Yields live pairs in slot index order, which after removals and slot reuse need not
        /// match insertion order.
        /// </summary>
        [StructLayout(LayoutKind.Auto)]
        [Serializable]
        public struct PairEnumerator : IEnumerator<KeyValuePair<TKey, TValue>>, IDisposable, IEnumerator
        {
            private readonly WeakToStrongDictionary<TKey, TValue> myDictionary;
            private readonly int myVersion;
            private int myIndex;
            private KeyValuePair<TKey, TValue> myCurrent;

            internal PairEnumerator(WeakToStrongDictionary<TKey, TValue> dictionary)
            {
                myDictionary = dictionary;
                // The version is captured once; any Insert, Remove or Clear afterwards makes
                // MoveNext and Reset throw.
                myVersion = dictionary.myVersion;
                myIndex = 0;
                myCurrent = new KeyValuePair<TKey, TValue>();
            }

            public bool MoveNext()
            {
                if (myVersion != myDictionary.myVersion)
                    throw new InvalidOperationException("Collection has been modified");

                var entries = myDictionary.myEntries;
                while (myIndex < myDictionary.myEntriesUsed)
                {
                    if (entries[myIndex].Allocated)
                    {
                        TKey key = entries[myIndex].Key;
                        if (key != null)
                        {
                            myCurrent = new KeyValuePair<TKey, TValue>(key, entries[myIndex].Value);
                            myIndex ++;

                            return true;
                        }

                        // Dead entries met while enumerating are purged; RemoveEntry leaves
                        // myVersion alone, so this and other enumerators over the same dictionary
                        // keep working.
                        myDictionary.RemoveEntry(myIndex);
                    }
                    myIndex ++;
                }

                // The sentinel myEntriesUsed + 1 marks the end for Current, which compares it
                // against the dictionary's myEntriesUsed at the time it is read.
                myIndex = myDictionary.myEntriesUsed + 1;
                myCurrent = new KeyValuePair<TKey, TValue>();
                return false;
            }

            public KeyValuePair<TKey, TValue> Current
            {
                get
                {
                    // Index 0 means MoveNext has not yet returned true, since a successful call
                    // always advances past the slot it yielded.
                    if (myIndex == 0 || (myIndex == myDictionary.myEntriesUsed + 1))
                        throw new InvalidOperationException("Enumeration was not started or already ended");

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
            /// Refused once the dictionary has changed; otherwise restarts the walk from slot 0.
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
        /// View over the dictionary's keys; it holds no copy, so each enumeration sees the entries
        /// present when MoveNext runs.
        /// </summary>
        public sealed class KeyCollection : IEnumerable<TKey>, IEnumerable
        {
            private readonly WeakToStrongDictionary<TKey, TValue> myDictionary;

            public KeyCollection(WeakToStrongDictionary<TKey, TValue> dictionary)
            {
                if (dictionary == null)
                    throw new ArgumentNullException("dictionary");

                myDictionary = dictionary;
            }

            IEnumerator<TKey> IEnumerable<TKey>.GetEnumerator()
            {
                return new KeyEnumerator(myDictionary);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new KeyEnumerator(myDictionary);
            }

            public KeyEnumerator GetEnumerator()
            {
                return new KeyEnumerator(myDictionary);
            }

            [StructLayout(LayoutKind.Auto)]
            [Serializable]
            public struct KeyEnumerator : IEnumerator<TKey>
            {
                private readonly WeakToStrongDictionary<TKey, TValue> myDictionary;
                private int myIndex;
                private readonly int myVersion;
                private TKey myCurrentKey;

                internal KeyEnumerator(WeakToStrongDictionary<TKey, TValue> dictionary)
                {
                    myDictionary = dictionary;
                    myVersion = dictionary.myVersion;
                    myIndex = 0;
                    myCurrentKey = default(TKey);
                }

                public void Dispose()
                {
                }

                public bool MoveNext()
                {
                    if (myVersion != myDictionary.myVersion)
                        throw new InvalidOperationException("Collection has been modified");

                    var entries = myDictionary.myEntries;
                    while (myIndex < myDictionary.myEntriesUsed)
                    {
                        if (entries[myIndex].Allocated)
                        {
                            TKey key = entries[myIndex].Key;
                            if (key != null)
                            {
                                myCurrentKey = key;
                                myIndex++;

                                return true;
                            }

                            myDictionary.RemoveEntry(myIndex);
                        }
                        myIndex ++;
                    }

                    // The same end sentinel as PairEnumerator, so Current throws after the walk
                    // finishes.
                    myIndex = myDictionary.myEntriesUsed + 1;
                    myCurrentKey = default(TKey);
                    return false;
                }

                public TKey Current
                {
                    get
                    {
                        if (myIndex == 0 || (myIndex == myDictionary.myEntriesUsed + 1))
                            throw new InvalidOperationException("Enumeration was not started or already ended");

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
        /// View over the dictionary's values; a value is yielded only while its entry's key is
        /// still alive.
        /// </summary>
        public sealed class ValueCollection : IEnumerable<TValue>, IEnumerable
        {
            private readonly WeakToStrongDictionary<TKey, TValue> myDictionary;

            public ValueCollection(WeakToStrongDictionary<TKey, TValue> dictionary)
            {
                if (dictionary == null)
                    throw new ArgumentNullException("dictionary");

                myDictionary = dictionary;
            }

            IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
            {
                return new ValueEnumerator(myDictionary);
            }

            IEnumerator IEnumerable.GetEnumerator()
            {
                return new ValueEnumerator(myDictionary);
            }

            public ValueEnumerator GetEnumerator()
            {
                return new ValueEnumerator(myDictionary);
            }

            [StructLayout(LayoutKind.Auto)]
            [Serializable]
            public struct ValueEnumerator : IEnumerator<TValue>
            {
                private readonly WeakToStrongDictionary<TKey, TValue> myDictionary;
                private int myIndex;
                private readonly int myVersion;
                private TValue myCurrentValue;

                internal ValueEnumerator(WeakToStrongDictionary<TKey, TValue> dictionary)
                {
                    myDictionary = dictionary;
                    myVersion = dictionary.myVersion;
                    myIndex = 0;
                    myCurrentValue = default(TValue);
                }

                public void Dispose()
                {
                }

                public bool MoveNext()
                {
                    if (myVersion != myDictionary.myVersion)
                        throw new InvalidOperationException("Collection has been modified");

                    var entries = myDictionary.myEntries;
                    while (myIndex < myDictionary.myEntriesUsed)
                    {
                        if (entries[myIndex].Allocated)
                        {
                            // The key is read only to decide liveness, so values of dead entries
                            // are never returned and those entries are purged instead.
                            TKey key = entries[myIndex].Key;
                            if (key != null)
                            {
                                myCurrentValue = entries[myIndex].Value;
                                myIndex ++;

                                return true;
                            }

                            myDictionary.RemoveEntry(myIndex);
                        }
                        myIndex ++;
                    }

                    myIndex = myDictionary.myEntriesUsed + 1;
                    myCurrentValue = default(TValue);
                    return false;
                }

                public TValue Current
                {
                    get
                    {
                        if (myIndex == 0 || (myIndex == myDictionary.myEntriesUsed + 1))
                            throw new InvalidOperationException("Enumeration was not started or already ended");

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
    }
}
