/*
 * Implements a dictionary as one table of slots whose keys, values and states the subclass lays
 * out behind abstract hooks. Lookups hash a key to a start slot and probe forward one slot at a
 * time, wrapping at the end; Remove leaves tombstones so keys further along a chain stay
 * reachable. Insert counts live and removed slots together and, past the load limit, rebuilds the
 * table at double or at the same size. Enumeration walks the slots in index order, so order
 * follows hashing, not insertion.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// A hash map with open addressing and linear probing over a storage the subclass lays out.
  /// A slot is free, occupied or removed (a tombstone that keeps probe chains intact); the table
  /// grows when used and removed slots pass the load factor.
  /// </summary>
  /// <typeparam name="TStorage">The subclass's slot storage.</typeparam>
  /// <typeparam name="TSlotData">What the subclass reads from a slot once to get its value.</typeparam>
  public abstract class CompactMapBase<TKey, TValue, TStorage, TSlotData> : IDictionary<TKey, TValue>
  {
    private readonly double myMaxLoadFactor;
    [NotNull] private readonly IEqualityComparer<TKey> myComparer;
    /// <summary>
    /// When true, FindSlot hands each key to DoValidateKey before hashing; the base hook does
    /// nothing.
    /// </summary>
    private readonly bool myValidateKeys;
    private TStorage myStorage;
    private int mySlotCount;
    private int myCount;
    /// <summary>
    /// Tombstones from Remove; they stay in probe chains until a rehash, so Insert counts them
    /// toward the load.
    /// </summary>
    private int myRemovedCount;

    protected CompactMapBase(int initialSlotCount, double maxLoadFactor, [CanBeNull] IEqualityComparer<TKey> comparer, bool validateKeys)
    {
      // A factor below 1 keeps the load limit under the slot count, which leaves Insert's probe an
      // unoccupied slot to reach.
      if (maxLoadFactor <= 0 || maxLoadFactor >= 1) throw new ArgumentOutOfRangeException("maxLoadFactor");
      mySlotCount = Math.Max(initialSlotCount, 2);
      myMaxLoadFactor = maxLoadFactor;
      myComparer = comparer ?? EqualityComparer<TKey>.Default;
      myValidateKeys = validateKeys;
    }

    /// <summary>
    /// Creates the storage; the subclass calls it at the end of its constructor.
    /// </summary>
    protected void InitStorage()
    {
      // The base constructor makes no storage; until a subclass calls this, the storage field
      // holds its default.
      myStorage = CreateStorage(mySlotCount);
    }

    protected virtual void DoValidateKey(TKey key)
    {
    }

    protected abstract TStorage CreateStorage(int slotCount);
    protected abstract SlotState GetSlotState(TStorage storage, int index, out TKey key);
    protected abstract TSlotData GetSlotData(TStorage storage, int index);
    protected abstract TValue GetValue(TStorage storage, int index, TSlotData data);
    protected abstract void SetValue(TStorage storage, int index, TValue value);
    protected abstract void SetKeyAndValue(TStorage storage, int index, TKey key, TValue value);
    protected abstract void RemoveValue(TStorage storage, int index);
    protected abstract void ClearStorage(TStorage storage);

    public int Count
    {
      get { return myCount; }
    }

    public int SlotCount
    {
      get { return mySlotCount; }
    }

    public double MaxLoadFactor
    {
      get { return myMaxLoadFactor; }
    }

    public IEqualityComparer<TKey> EqualityComparer
    {
      get { return myComparer; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    /// <summary>
    /// The slot holding the key, or -1.
    /// </summary>
    private int FindSlot(TKey key)
    {
      if (myValidateKeys) DoValidateKey(key);
      // Clearing the sign bit keeps the start slot non-negative: a hash of -5 becomes 2147483643,
      // which with 10 slots starts at slot 3.
      var index = (myComparer.GetHashCode(key) & 0x7fffffff) % mySlotCount;
      // A free slot ends the search, as an insert of the key would have stopped there; removed
      // slots are stepped over, and the count bound ends a full lap that finds no free slot.
      for (var probe = 0; probe < mySlotCount; probe++)
      {
        TKey slotKey;
        var state = GetSlotState(myStorage, index, out slotKey);
        if (state == SlotState.FREE)
          return -1;
        if (state == SlotState.OCCUPIED && myComparer.Equals(slotKey, key))
          return index;
        index = (index + 1) % mySlotCount;
      }
      return -1;
    }

    /// <summary>
    /// Stores the key at the first free or removed slot of its probe chain; the key must be absent.
    /// </summary>
    private void Insert(TKey key, TValue value)
    {
      // With 10 slots at factor 0.7 the eighth used slot, tombstones included, forces a rebuild.
      // It doubles only when live items alone pass half the limit: 3 live and 4 removed give 4 >
      // 3.5 and 20 slots, while 2 live and 5 removed give 10 slots again, with the tombstones
      // dropped.
      if ((myCount + myRemovedCount + 1) > mySlotCount * myMaxLoadFactor)
        Rehash(myCount + 1 > mySlotCount * myMaxLoadFactor / 2 ? mySlotCount * 2 : mySlotCount);

      var index = (myComparer.GetHashCode(key) & 0x7fffffff) % mySlotCount;
      while (true)
      {
        TKey slotKey;
        var state = GetSlotState(myStorage, index, out slotKey);
        // Any removed or free slot is taken; the key itself is not looked for, as callers have
        // found it absent.
        if (state != SlotState.OCCUPIED)
        {
          if (state == SlotState.REMOVED) myRemovedCount--;
          SetKeyAndValue(myStorage, index, key, value);
          myCount++;
          return;
        }
        index = (index + 1) % mySlotCount;
      }
    }

    private void Rehash(int slotCount)
    {
      // The pairs are copied out before the storage is replaced, since enumeration reads the
      // current storage.
      var pairs = this.ToArray();
      mySlotCount = Math.Max(slotCount, 2);
      myStorage = CreateStorage(mySlotCount);
      myCount = 0;
      myRemovedCount = 0;
      foreach (var pair in pairs)
        Insert(pair.Key, pair.Value);
    }

    /// <summary>
    /// Drops the removed slots and shrinks the table to the size its items need.
    /// </summary>
    public void Compact()
    {
      // 7 items at factor 0.7 give (int)(7 / 0.7) + 1 = 11 slots and no tombstones.
      Rehash((int) (myCount / myMaxLoadFactor) + 1);
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      var index = FindSlot(key);
      if (index < 0)
      {
        value = default(TValue);
        return false;
      }
      value = GetValue(myStorage, index, GetSlotData(myStorage, index));
      return true;
    }

    public bool ContainsKey(TKey key)
    {
      return FindSlot(key) >= 0;
    }

    public TValue this[TKey key]
    {
      get
      {
        TValue value;
        if (!TryGetValue(key, out value))
          throw new KeyNotFoundException(string.Format("The key “{0}” is not in the map.", key));
        return value;
      }
      set
      {
        var index = FindSlot(key);
        if (index >= 0)
          SetValue(myStorage, index, value);
        else
          Insert(key, value);
      }
    }

    public void Add(TKey key, TValue value)
    {
      // Insert stores without looking for the key, so this check is what keeps keys unique.
      if (FindSlot(key) >= 0)
        throw new ArgumentException(string.Format("The key “{0}” is already in the map.", key), "key");
      Insert(key, value);
    }

    public bool Remove(TKey key)
    {
      var index = FindSlot(key);
      if (index < 0) return false;
      RemoveValue(myStorage, index);
      myCount--;
      // The slot becomes a tombstone, not free, so it counts toward the load until the next
      // rebuild.
      myRemovedCount++;
      return true;
    }

    public void Clear()
    {
      ClearStorage(myStorage);
      myCount = 0;
      myRemovedCount = 0;
    }

    public ICollection<TKey> Keys
    {
      get { return this.Select(pair => pair.Key).ToList(); }
    }

    public ICollection<TValue> Values
    {
      get { return this.Select(pair => pair.Value).ToList(); }
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      // Storage and slot count are read once at the start, so an enumeration under way keeps
      // reading the table it began with even if a rehash replaces it.
      var storage = myStorage;
      var slotCount = mySlotCount;
      for (var index = 0; index < slotCount; index++)
      {
        TKey key;
        if (GetSlotState(storage, index, out key) == SlotState.OCCUPIED)
          yield return new KeyValuePair<TKey, TValue>(key, GetValue(storage, index, GetSlotData(storage, index)));
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    void ICollection<KeyValuePair<TKey, TValue>>.Add(KeyValuePair<TKey, TValue> item)
    {
      Add(item.Key, item.Value);
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Contains(KeyValuePair<TKey, TValue> item)
    {
      TValue value;
      return TryGetValue(item.Key, out value) && EqualityComparer<TValue>.Default.Equals(value, item.Value);
    }

    void ICollection<KeyValuePair<TKey, TValue>>.CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      foreach (var pair in this)
        array[arrayIndex++] = pair;
    }

    bool ICollection<KeyValuePair<TKey, TValue>>.Remove(KeyValuePair<TKey, TValue> item)
    {
      // The pair is removed only when its stored value equals the given one under the default
      // value comparer.
      return ((ICollection<KeyValuePair<TKey, TValue>>) this).Contains(item) && Remove(item.Key);
    }
  }
}
