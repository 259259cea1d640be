/*
 * Stores many values per key in one flat value array, each key owning a contiguous segment whose
 * Index, Count and Capacity sit in an entry of the key map. Only the key whose segment ends at the
 * write position grows in place; any other key grows into its reserved capacity, and once that is
 * full its segment is moved to the tail, the old cells cleared and counted as empty. Removals
 * clear cells and either pull the tail back or add to the empty count. Compaction packs segments
 * together again, and after adds and range removals it runs automatically when the compaction
 * policy asks for it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Util.dataStructures
{
  public class OneToListMultimap<TKey, TValue> : IOneToManyMap<TKey, TValue, MultimapValueCollection<TKey, TValue>>
  {
    public const int DefaultKeysCapacity = 10;

    /// <summary>
    /// Maps each key to its segment entry and hands out an integer entry index, used as the handle
    /// for SetByIndex and RemoveByIndex and compared with myLastKeyIndex.
    /// </summary>
    internal KeyToEntryMap<TKey> BaseMap { get; private set; }
    /// <summary>
    /// Flat value cells; a key's live values are the cells from Index to Index + Count - 1 of its
    /// entry, possibly followed by reserved empty cells up to Capacity.
    /// </summary>
    internal MultimapStorage<TValue> ValueStorage;
    internal IEqualityComparer<TValue> ValueComparer { get; private set; }
    private readonly IEqualityComparer<TKey> myKeyComparer;
    private readonly CapacityPolicy myCapacityPolicy;
    /// <summary>
    /// End of the used part of ValueStorage; new keys and the tail key write here.
    /// </summary>
    private int myNextWritePosition;
    /// <summary>
    /// Entry index of the key whose segment ends at myNextWritePosition, so it can grow without
    /// moving; -1 when no key does, as after Reset or after that key is removed.
    /// </summary>
    private int myLastKeyIndex;
    /// <summary>
    /// Cells below myNextWritePosition counted as unused, reserved capacity included;
    /// CompactConditionally compares it with the policy and CompactInternal recomputes it.
    /// </summary>
    private int myEmptyCellCount;

    public OneToListMultimap(int keyCapacity = 0, IEqualityComparer<TKey> keyComparer = null, IEqualityComparer<TValue> valueComparer = null, CapacityPolicy capacityPolicy = CapacityPolicy.FibGrow)
    {
      myKeyComparer = keyComparer ?? EqualityComparer<TKey>.Default;
      ValueComparer = valueComparer ?? EqualityComparer<TValue>.Default;
      BaseMap = new KeyToEntryMap<TKey>(keyCapacity > 0 ? keyCapacity : DefaultKeysCapacity, myKeyComparer);
      myCapacityPolicy = capacityPolicy;
      // Picks the default compaction policy matching the capacity policy; the CompactionPolicy
      // property can be replaced after construction.
      CompactionPolicy = (myCapacityPolicy == CapacityPolicy.ExactFit) ? CompactionPolicy.DefaultExactFit : CompactionPolicy.DefaultFibGrow;
      Reset();
    }

    public CompactionPolicy CompactionPolicy { get; set; }

    /// <summary>
    /// Brings the map to its empty state: keys cleared, a new storage object, tail at 0, no tail
    /// key and no empty cells; Clear goes through here.
    /// </summary>
    private void Reset()
    {
      if (BaseMap.Count > 0)
      {
        BaseMap.Clear();
      }
      ValueStorage = new MultimapStorage<TValue>(9, 1);
      myNextWritePosition = 0;
      myLastKeyIndex = -1;
      myEmptyCellCount = 0;
    }

    /// <summary>
    /// Called by the add and range methods; RemoveValue and Remove(key) do not call it.
    /// </summary>
    private void TryAutoCompact()
    {
      if ((CompactionPolicy.Flags & CompactionPolicyEnum.Auto) != 0)
      {
        CompactConditionally();
      }
    }

    /// <summary>
    /// Packs segments back to back in their storage order: each key's live values are copied down,
    /// every key but the tail key is padded with empty cells up to its trimmed capacity, entries
    /// get their new Index, and the result is how many cells the tail moved back.
    /// </summary>
    private int CompactInternal()
    {
      var ivpairs = BaseMap.IdxToValues();
      // Sorting by storage Index lets segments be copied front to back, which relies on each write
      // landing at or before the cells still to be read.
      Array.Sort(ivpairs, delegate(KeyValuePair<int, ValueRefEntry> p1, KeyValuePair<int, ValueRefEntry> p2)
                          {
                            ValueRefEntry p1Value = p1.Value;
                            return p1Value.Index.CompareTo(p2.Value.Index);
                          });

      int removedEmpty = 0;
      int newWritePos = 0;
      foreach (var ivPair in ivpairs)
      {
        var oldPos = newWritePos;
        var valueEntry = ivPair.Value;
        var valueCount = valueEntry.Count;
        for (int i = 0; i < valueCount; i++)
        {
          ValueStorage.SetInternal(newWritePos++, ValueStorage[i + valueEntry.Index]);
        }
        // The tail key gets no padding since it grows at the tail; only other keys keep reserved
        // room, and that room becomes the new empty count.
        if (ivPair.Key != myLastKeyIndex)
        {
          valueEntry.TrimCapacity();
          for (int i = valueCount, isEnd = valueEntry.Capacity; i < isEnd; i++)
          {
            ValueStorage.SetInternal(newWritePos++, default(TValue));
            removedEmpty++;
          }
        }
        BaseMap.SetByIndex(ivPair.Key, valueEntry.WithIndex(oldPos));
      }
      var removed = myNextWritePosition - newWritePos;
      myNextWritePosition = newWritePos;
      myEmptyCellCount = removedEmpty;
      ValueStorage.CompactToNewCount(myNextWritePosition);
      return removed;
    }

    /// <summary>
    /// Moves size cells and clears the sources; the whole source range joins the empty count
    /// because the old segment is abandoned.
    /// </summary>
    private void NonoverlappingCopyWithClean(int indexFrom, int size, int indexTo) // indexTo can't be inside [indexFrom, indexFrom + size)
    {
      for (int i = 0; i < size; i++)
      {
        ValueStorage[indexTo + i] = ValueStorage[indexFrom + i];
        ValueStorage[indexFrom + i] = default(TValue);
      }
      myEmptyCellCount += size;
    }

    /// <summary>
    /// Under FibGrow, skips past the tail key's unused capacity before another segment is placed at
    /// the tail, counting that room as empty. Example: tail key at Index 10, Count 3, Capacity 5,
    /// write position 13 moves to 15 and the empty count grows by 2.
    /// </summary>
    private void AdvanceNextWritePositionAccordingPolicy()
    {
      if (myCapacityPolicy == CapacityPolicy.FibGrow && myLastKeyIndex >= 0)
      {
        var lastEntry = BaseMap.GetEntryByIndex(myLastKeyIndex);
        myNextWritePosition = myNextWritePosition + lastEntry.Capacity - lastEntry.Count;
        myEmptyCellCount = myEmptyCellCount + lastEntry.Capacity - lastEntry.Count;
      }
    }

    public void AddValue(TKey key, TValue value)
    {
      ValueRefEntry entry;
      int entryIndex;

      if (BaseMap.TryGetValue(key, out entry, out entryIndex)) // key has values
      {
        // A full segment of a non-tail key has no room, so it is moved to the tail first; the tail
        // key never moves because it can always grow at myNextWritePosition.
        if (entry.IsFull && entryIndex != myLastKeyIndex)
        {
          AdvanceNextWritePositionAccordingPolicy(); // to be sure that we have at least 1 empty space
          // relocate sequence to tail
          NonoverlappingCopyWithClean(entry.Index, entry.Count, myNextWritePosition);
          entry = entry.WithIndex(myNextWritePosition);
          myNextWritePosition += entry.Count; // big capacity, have exact space for Capacity elements
          myLastKeyIndex = entryIndex; // keyEntry idx, add in tail
        }
        // The value goes right after the live values: into reserved room for a non-tail key, or at
        // myNextWritePosition for the tail key.
        ValueStorage[entry.Index + entry.Count] = value;
        if (entryIndex == myLastKeyIndex)
        {
          myNextWritePosition++; // was space for adding in tail
        }
        else
        {
          myEmptyCellCount--; // was empty cell before (and we have reserved space)
        }
        BaseMap.SetByIndex(entryIndex, entry.WithAdvancedCount()); // update reference Count
      }
      else // unknown key
      {
        AdvanceNextWritePositionAccordingPolicy(); // to be sure that we have at least 1 empty space for new element
        // Example under FibGrow: with tail key A at 0, Count 1 and Capacity c, a new key B starts
        // at c, leaving A c - 1 reserved cells.
        entry = new ValueRefEntry(myCapacityPolicy, myNextWritePosition, 1);
        ValueStorage[myNextWritePosition++] = value;
        myLastKeyIndex = BaseMap.Add(key, entry);
      }
      TryAutoCompact();
    }

    /// <summary>
    /// Removes only the first value equal under ValueComparer, shifting later values left so the
    /// segment stays contiguous; the freed last cell either shortens the tail or is counted as
    /// empty.
    /// </summary>
    public bool RemoveValue(TKey key, TValue value)
    {
      ValueRefEntry entry;
      int entryIndex;
      if (BaseMap.TryGetValue(key, out entry, out entryIndex))
      {
        if (entry.Count == 1)
        {
          if (ValueComparer.Equals(value, ValueStorage[entry.Index]))
          {
            ValueStorage[entry.Index] = default(TValue);
            if (myLastKeyIndex == entryIndex)
            {
              myNextWritePosition--;
              // With no tail key left, the next new key starts at the shortened write position and
              // no reserve is skipped.
              myLastKeyIndex = -1;
            }
            else
            {
              myEmptyCellCount++;
            }
            BaseMap.RemoveByIndex(entryIndex);
            return true;
          }
          return false;
        }
        // search element 
        int lim = entry.Index + entry.Count;
        for (int i = entry.Index; i < lim; i++)
        {
          if (ValueComparer.Equals(value, ValueStorage[i]))
          {
            // compact place
            for (int j = i; j < lim - 1; j++)
            {
              ValueStorage[j] = ValueStorage[j + 1];
            }
            ValueStorage[lim - 1] = default(TValue);
            // re-build internal state
            if (myLastKeyIndex == entryIndex)
            {
              myNextWritePosition--;
            }
            else
            {
              myEmptyCellCount++;
            }
            BaseMap.SetByIndex(entryIndex, entry.WithReducedCount(1));
            return true;
          }
        }
      }
      return false;
    }

    /// <summary>
    /// Removes every value found in valuesEnumerable from the key's segment and returns how many
    /// were removed; survivors keep their order. Example: a, b, a, c minus {a} leaves b, c and
    /// returns 2.
    /// </summary>
    public int RemoveValueRange(TKey key, IEnumerable<TValue> valuesEnumerable)
    {
      int entryIndex;
      ValueRefEntry entry;
      if (BaseMap.TryGetValue(key, out entry, out entryIndex)) // key has values
      {
        // The values are copied into a set using the map's value comparer, so that Contains is
        // cheap and the sequence is enumerated only once.
        var valuesSet = new JetHashSet<TValue>(valuesEnumerable, ValueComparer);
        var lim = entry.Index + entry.Count;
        var breakPos = entry.Index;
        // Survivors are written down to breakPos in order; breakPos never passes i, so no unread
        // value is overwritten.
        for (int i = entry.Index; i < lim; i++)
        {
          if (!valuesSet.Contains(ValueStorage[i])) // ICollection
          {
            ValueStorage[breakPos++] = ValueStorage[i];
          }
        }
        for (int i = breakPos; i < lim; i++)
        {
          ValueStorage[i] = default(TValue);
        }
        var removed = lim - breakPos;
        if (removed == 0)
        {
          return 0;
        }
        else
        {
          // re-build internal state
          if (entryIndex == myLastKeyIndex)
          {
            myNextWritePosition = breakPos;
          }
          else
          {
            myEmptyCellCount += removed;
          }
          if (breakPos == entry.Index)
          {
            BaseMap.RemoveByIndex(entryIndex);
            if (entryIndex == myLastKeyIndex)
            {
              myLastKeyIndex = -1;
            }
          }
          else
          {
            BaseMap.SetByIndex(entryIndex, entry.WithReducedCount(removed));
          }
          TryAutoCompact();
        }
        
        return removed;
      }
      return 0;
    }

    /// <summary>
    /// Appends values to the key's segment, creating the key if needed; an empty sequence changes
    /// nothing. valuesEnumerable is enumerated by Any and again by foreach, so it must yield the
    /// same items both times.
    /// </summary>
    public void AddValueRange(TKey key, IEnumerable<TValue> valuesEnumerable)
    {
      if (!valuesEnumerable.Any()) // .Net 3.5
      {
        return;
      }

      ValueRefEntry entry;
      int entryIndex;
      // value entry, fill free place
      if (BaseMap.TryGetValue(key, out entry, out entryIndex)) // key has values
      {
        if (entryIndex == myLastKeyIndex)
        {
          // it's last Add, so we can try fill free place in Storage
          foreach (var value in valuesEnumerable)
          {
            ValueStorage[myNextWritePosition++] = value;
          }
          BaseMap.SetByIndex(entryIndex, entry.WithCount(myNextWritePosition - entry.Index));
        }
        else
        {
          var i = entry.Index + entry.Count;
          foreach (var value in valuesEnumerable)
          {
            // Relocation happens once i reaches the end of the reserved capacity while still below
            // the tail, so the old segment is full of live values; afterwards i lies past
            // myNextWritePosition and later values keep appending.
            if (i <= myNextWritePosition && i >= entry.Index + entry.Capacity) // existing free place isn't large enough, so we need to relocate
            {
              // transfer existing values to tail
              AdvanceNextWritePositionAccordingPolicy(); // to be sure that we have at least 1 empty space
              NonoverlappingCopyWithClean(entry.Index, entry.Capacity, myNextWritePosition);
              i = myNextWritePosition + entry.Capacity; // flags are already cleared
              myLastKeyIndex = entryIndex;
              entry = entry.WithIndex(myNextWritePosition);
            }
            ValueStorage[i++] = value;
          }
          // Only a relocation pushes i past myNextWritePosition; the segment then starts at the
          // old write position, so the count is i minus that.
          if (i > myNextWritePosition) // relocated
          {
            entry = entry.WithCount(i - myNextWritePosition);
            myNextWritePosition = i;
          }
          else
          {
            var lastPlaceUsage = entry.Index + entry.Count;
            entry = entry.WithCount(i - entry.Index);
            // Without relocation the values went into reserved room, so this subtracts them.
            // Example: Index 0, Count 2, Capacity 5, two values added: i ends at 4, Count becomes
            // 4 and the empty count drops by 2.
            myEmptyCellCount += lastPlaceUsage - i; // there's free place
          }

          BaseMap.SetByIndex(entryIndex, entry); // update reference Count
        }
      }
      else  // use new entry
      {
        AdvanceNextWritePositionAccordingPolicy(); // to be sure that we have at least 1 empty space for new element
        int startPos = myNextWritePosition;
        foreach (var value in valuesEnumerable)
        {
          ValueStorage[myNextWritePosition++] = value;
        }
        entry = new ValueRefEntry(myCapacityPolicy, startPos, myNextWritePosition - startPos);
        myLastKeyIndex = BaseMap.Add(key, entry);
      }
      TryAutoCompact();
    }

    /// <summary>
    /// Replaces the key's values with valuesEnumerable; an empty sequence removes an existing key
    /// and is ignored for an unknown one. The sequence is enumerated by Any and again by foreach.
    /// </summary>
    public void SetValueRange(TKey key, IEnumerable<TValue> valuesEnumerable)
    {

      ValueRefEntry entry;
      int entryIndex;
      // value entry, fill free place
      if (BaseMap.TryGetValue(key, out entry, out entryIndex)) // key has values
      {
        if (!valuesEnumerable.Any())
        {
          Remove(key);
          return;
        }
        if (entryIndex == myLastKeyIndex)
        {
          // rewrite all in place
          int newRefCount = entry.Index;
          foreach (var value in valuesEnumerable)
          {
            ValueStorage[newRefCount++] = value;
          }
          int i = newRefCount;
          // clean the rest
          while (newRefCount < entry.Index + entry.Count)
          {
            ValueStorage[newRefCount++] = default(TValue);
          }
          myNextWritePosition = i;
          BaseMap.SetByIndex(entryIndex, entry.WithCount(i - entry.Index));
        }
        else
        {
          // NOTE: just like AddValueRange, different capacities
          var i = entry.Index;
          foreach (var value in valuesEnumerable)
          {
            // Same relocation rule as AddValueRange, except i starts at Index so old values are
            // overwritten; the cells moved here all hold new values.
            if (i <= myNextWritePosition && i >= entry.Index + entry.Capacity) // existing free place isn't large enough, so we need to relocate
            {
              // transfer existing values to tail
              AdvanceNextWritePositionAccordingPolicy(); // to be sure that we have at least 1 empty space
              NonoverlappingCopyWithClean(entry.Index, entry.Capacity, myNextWritePosition);
              i = myNextWritePosition + entry.Capacity; // flags are already cleared
              myLastKeyIndex = entryIndex;
              entry = entry.WithIndex(myNextWritePosition);
            }
            ValueStorage[i++] = value;
          }
          if (i > myNextWritePosition) // relocated
          {
            entry = entry.WithCount(i - myNextWritePosition);
            myNextWritePosition = i;
          }
          else
          {
            var lastPlaceUsage = entry.Index + entry.Count;
            entry = entry.WithCount(i - entry.Index);
            // Positive when the list shrank and cells were freed, negative when it grew into
            // reserved room.
            myEmptyCellCount += lastPlaceUsage - i; // there's free place
            while (i < lastPlaceUsage) // cleanup free places
            {
              ValueStorage[i++] = default(TValue);
            }
          }

          BaseMap.SetByIndex(entryIndex, entry); // update reference Count
        }
      }
      else  // use new entry
      {
        if (!valuesEnumerable.Any())
        {
          return;
        }
        AdvanceNextWritePositionAccordingPolicy(); // to be sure that we have at least 1 empty space for new element
        int startPos = myNextWritePosition;
        foreach (var value in valuesEnumerable)
        {
          ValueStorage[myNextWritePosition++] = value;
        }
        entry = new ValueRefEntry(myCapacityPolicy, startPos, myNextWritePosition - startPos);
        myLastKeyIndex = BaseMap.Add(key, entry);
      }
      TryAutoCompact();
    }

    public int Compact()
    {
      return CompactInternal();
    }

    /// <summary>
    /// Compacts when any enabled criterion holds and returns the cells reclaimed, or -1 if no
    /// compaction ran.
    /// </summary>
    public int CompactConditionally()
    {
      var isNeedCompact = false;
      if ((CompactionPolicy.Flags & CompactionPolicyEnum.CompactWhenEmptyToAllRatioTooHigh) != 0)
      {
        // On an empty map 0 / 0 is NaN and the comparison is false, so this test alone never fires
        // there.
        isNeedCompact |= ((float)myEmptyCellCount / myNextWritePosition) >= CompactionPolicy.FreeToAllSizeRatio;
      }
      if ((CompactionPolicy.Flags & CompactionPolicyEnum.CompactWhenFreeCountTooHigh) != 0)
      {
        isNeedCompact |= (myEmptyCellCount >= CompactionPolicy.FreeCount);
      }
      if (isNeedCompact)
      {
        return CompactInternal();
      }
      return -1;
    }

    public bool ContainsKey(TKey key)
    {
      return BaseMap.ContainsKey(key);
    }

    #region IDictionary<,> impl
    public void Add(TKey key, MultimapValueCollection<TKey, TValue> value)
    {
      SetValueRange(key, value);
    }

    /// <summary>
    /// Clears the key's cells; for the tail key the write position moves back by Count, otherwise
    /// those cells join the empty count.
    /// </summary>
    public bool Remove(TKey key)
    {
      ValueRefEntry entry;
      int entryIndex;
      if (BaseMap.TryGetValue(key, out entry, out entryIndex))
      {
        for (int i = entry.Index, lim = entry.Index + entry.Count; i < lim; i++)
        {
          ValueStorage[i] = default(TValue);
        }
        if (myLastKeyIndex == entryIndex)
        {
          myNextWritePosition -= entry.Count;
          myLastKeyIndex = -1;
        }
        else
        {
          myEmptyCellCount += entry.Count;
        }
        BaseMap.RemoveByIndex(entryIndex);
        return true;
      }
      return false;
    }

    public bool TryGetValue(TKey key, out MultimapValueCollection<TKey, TValue> value)
    {
      ValueRefEntry entry;
      int unused;
      if (BaseMap.TryGetValue(key, out entry, out unused))
      {
        // The result is a new collection object built from the map and key only, not from the
        // entry read here.
        value = new MultimapValueCollection<TKey, TValue>(this, key);
        return true;
      }
      value = default(MultimapValueCollection<TKey, TValue>);
      return false;
    }

    public MultimapValueCollection<TKey, TValue> this[TKey key]
    {
      get
      {
        ValueRefEntry entry;
        int found;
        if (BaseMap.TryGetValue(key, out entry, out found))
        {
          return new MultimapValueCollection<TKey, TValue>(this, key);
        }
        throw new KeyNotFoundException(key.ToString());
      }
      set
      {
        SetValueRange(key, value);
      }
    }

    public ICollection<TKey> Keys
    {
      get
      {
        // A snapshot array, so later changes to the map don't alter it.
        return BaseMap.Keys.ToArray();
      }
    }

    public ICollection<MultimapValueCollection<TKey, TValue>> Values
    {
      get
      {
        return new ProjectedCollection<MultimapValueCollection<TKey, TValue>, TKey>(Keys, mvcol => mvcol.Key, key => this[key]);
      }
    }
    #endregion

    #region IEnumerable<> impl
    public IEnumerator<KeyValuePair<TKey, MultimapValueCollection<TKey, TValue>>> GetEnumerator()
    {
      // Walks BaseMap.Keys directly and builds each pair's collection through the indexer as it is
      // reached.
      return new ProjectedEnumerator<TKey, KeyValuePair<TKey, MultimapValueCollection<TKey, TValue>>>(BaseMap.Keys.GetEnumerator(), keyEnum => new KeyValuePair<TKey, MultimapValueCollection<TKey, TValue>>(keyEnum.Current, this[keyEnum.Current]));
    }

    IEnumerator<KeyValuePair<TKey, MultimapValueCollection<TKey, TValue>>> IEnumerable<KeyValuePair<TKey, MultimapValueCollection<TKey, TValue>>>.GetEnumerator()
    {
      return GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
    #endregion

    #region ICollection<> impl
    public void Add(TKey key, TValue value)
    {
      AddValue(key, value);
    }

    public bool Remove(TKey key, TValue value)
    {
      return RemoveValue(key, value);
    }

    public void Add(KeyValuePair<TKey, MultimapValueCollection<TKey, TValue>> item)
    {
      SetValueRange(item.Key, item.Value);
    }

    public void Clear()
    {
      Reset();
    }

    public bool Contains(KeyValuePair<TKey, MultimapValueCollection<TKey, TValue>> item)
    {
      // Matches by key and by the pair's collection belonging to this map under the same key; the
      // values themselves are not compared.
      return BaseMap.ContainsKey(item.Key) && myKeyComparer.Equals(item.Value.Key, item.Key) && ReferenceEquals(this, item.Value.Multimap);
    }

    public void CopyTo(KeyValuePair<TKey, MultimapValueCollection<TKey, TValue>>[] array, int arrayIndex)
    {
      foreach (var pair in this)
      {
        array[arrayIndex++] = pair;
      }
    }

    public bool Remove(KeyValuePair<TKey, MultimapValueCollection<TKey, TValue>> item)
    {
      return Contains(item) && Remove(item.Key);
    }
    #endregion

    #region stats

    /// <summary>
    /// Number of keys, not of values.
    /// </summary>
    public int Count { get { return BaseMap.Count; } }
    public bool IsReadOnly { get { return false; } }

    public int StatValueStorageUsed()
    {
      return myNextWritePosition;
    }

    public int StatEmptyCount()
    {
      return myEmptyCellCount;
    }
    #endregion
  }
}
