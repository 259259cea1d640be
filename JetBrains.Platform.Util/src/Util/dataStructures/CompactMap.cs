/*
 * Plugs a plain key and value layout into the open-addressing table of CompactMapBase: each slot
 * index addresses one key, one value and a slot state in CompactMapStorage, and the base class
 * reaches them only through the overrides here. Slot data is unused, so value reads go straight to
 * the values list. Removal and clearing reset keys and values to their defaults along with the
 * state.
 */
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// A hash map of any keys and values in chunked lists, with two bits of slot state per slot.
  /// </summary>
  public class CompactMap<TKey, TValue> : CompactMapBase<TKey, TValue, CompactMapStorage<TKey, TValue>, object>
  {
    public CompactMap() : this(0, null)
    {
    }

    public CompactMap(int capacity) : this(capacity, null)
    {
    }

    public CompactMap([CanBeNull] IEqualityComparer<TKey> comparer) : this(0, comparer)
    {
    }

    /// <summary>
    /// Sizes the table so capacity items fit under the 0.7 load factor: capacity 10 gives (int)(10
    /// / 0.7) + 1 = 15 slots, and 15 * 0.7 = 10.5, so an eleventh insert is the first to rehash.
    /// Capacity 0 gives 1, which the base raises to 2.
    /// </summary>
    public CompactMap(int capacity, [CanBeNull] IEqualityComparer<TKey> comparer)
      : base((int) (capacity / 0.7) + 1, 0.7, comparer, false)
    {
      // Runs after the base constructor has settled the slot count, so the storage is made with
      // that final count.
      InitStorage();
    }

    protected override CompactMapStorage<TKey, TValue> CreateStorage(int slotCount)
    {
      return new CompactMapStorage<TKey, TValue>(slotCount);
    }

    protected override SlotState GetSlotState(CompactMapStorage<TKey, TValue> storage, int index, out TKey key)
    {
      key = storage.Keys[index];
      return (SlotState) storage.GetSlotState(index);
    }

    protected override object GetSlotData(CompactMapStorage<TKey, TValue> storage, int index)
    {
      return null;
    }

    protected override TValue GetValue(CompactMapStorage<TKey, TValue> storage, int index, object data)
    {
      return storage.Values[index];
    }

    protected override void SetValue(CompactMapStorage<TKey, TValue> storage, int index, TValue value)
    {
      storage.Values[index] = value;
    }

    protected override void SetKeyAndValue(CompactMapStorage<TKey, TValue> storage, int index, TKey key, TValue value)
    {
      storage.Keys[index] = key;
      storage.Values[index] = value;
      storage.SetSlotState(index, (int) SlotState.OCCUPIED);
    }

    protected override void RemoveValue(CompactMapStorage<TKey, TValue> storage, int index)
    {
      // The key and value are cleared so a removed slot keeps nothing reachable.
      storage.Keys[index] = default(TKey);
      storage.Values[index] = default(TValue);
      storage.SetSlotState(index, (int) SlotState.REMOVED);
    }

    protected override void ClearStorage(CompactMapStorage<TKey, TValue> storage)
    {
      var count = storage.Keys.Count;
      for (var i = 0; i < count; i++)
      {
        storage.Keys[i] = default(TKey);
        storage.Values[i] = default(TValue);
        storage.SetSlotState(i, (int) SlotState.FREE);
      }
    }
  }
}
