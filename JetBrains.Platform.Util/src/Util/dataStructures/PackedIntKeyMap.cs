/*
 * Implements the storage hooks of CompactMapBase for uint keys limited to keyBits bits, keeping
 * the keys in a ChunkPackedIntArray and the values in a parallel array at the same slot index.
 * Each packed slot uses one bit more than a key, so free, removed and occupied slots can be told
 * apart without a separate state array.
 */
using System.Runtime.InteropServices;

namespace JetBrains.Util.DataStructures
{
  [StructLayout(LayoutKind.Auto)]
  public struct PackedIntKeyMapStorage<TValue>
  {
    public readonly ChunkPackedIntArray PackedArray;
    public readonly TValue[] Values;

    public PackedIntKeyMapStorage(int length, int keyBits)
    {
      // The extra bit is the occupied flag that SetKeyAndValue sets.
      PackedArray = new ChunkPackedIntArray(length, keyBits + 1);
      Values = new TValue[length];
    }
  }

  /// <summary>
  /// Implements a map from non-negative integers to arbitrary objects.
  /// </summary>
  public class PackedIntKeyMap<TValue> : CompactMapBase<uint, TValue, PackedIntKeyMapStorage<TValue>, uint>
  {
    private readonly int myKeyBits;
    private readonly uint myKeyMask;
    private readonly uint mySlotOccupiedMask;
    private readonly uint[] myRemovedValue;

    public PackedIntKeyMap(int keyBits)
      : this(keyBits, 4, 0.7)
    {}

    public PackedIntKeyMap(int keyBits, int intialSlotCount, double maxLoadFactor)
      : base(intialSlotCount, maxLoadFactor, null, true)
    {
      // The occupied flag needs a bit above the key bits.
      if (keyBits >= 32)
        throw new System.ArgumentOutOfRangeException();

      myKeyBits = keyBits;
      // With keyBits 4: the key mask is 0xF and the occupied flag is 0x10; key 3 is stored as
      // 0x13, a removed slot as 0xF, and a free slot as 0.
      myKeyMask = uint.MaxValue >> (32 - keyBits);
      mySlotOccupiedMask = 1u << keyBits;
      // A single preallocated array reused for every removal.
      myRemovedValue = new[] {myKeyMask};
      // ReSharper disable DoNotCallOverridableMethodsInConstructor
      InitStorage();
      // ReSharper restore DoNotCallOverridableMethodsInConstructor
    }

    protected override void DoValidateKey(uint key)
    {
      // Rejects any key with a bit set at or above keyBits.
      if ((key & ~myKeyMask) != 0)
        throw new System.ArgumentOutOfRangeException();
    }

    protected override PackedIntKeyMapStorage<TValue> CreateStorage(int slotCount)
    {
      return new PackedIntKeyMapStorage<TValue>(slotCount, myKeyBits);
    }

    protected override SlotState GetSlotState(PackedIntKeyMapStorage<TValue> storage, int index, out uint key)
    {
      uint value = storage.PackedArray.GetItem(index, 0);
      key = value & myKeyMask;
      // Occupied slots always carry the flag bit, so they can never equal 0 or the bare key mask.
      if (value == 0)
        return SlotState.FREE;
      if (value == myKeyMask)
        return SlotState.REMOVED;
      return SlotState.OCCUPIED;
    }

    protected override uint GetSlotData(PackedIntKeyMapStorage<TValue> storage, int index)
    {
      return storage.PackedArray.GetItem(index, 0);
    }

    protected override TValue GetValue(PackedIntKeyMapStorage<TValue> storage, int index, uint data)
    {
      return storage.Values[index];
    }

    protected override void SetValue(PackedIntKeyMapStorage<TValue> storage, int index, TValue value)
    {
      storage.Values[index] = value;
    }

    protected override void SetKeyAndValue(PackedIntKeyMapStorage<TValue> storage, int index, uint key, TValue value)
    {
      storage.PackedArray[index] = new[] { key | mySlotOccupiedMask };
      storage.Values[index] = value;
    }

    protected override void RemoveValue(PackedIntKeyMapStorage<TValue> storage, int index)
    {
      storage.PackedArray[index] = myRemovedValue;
      // Resets the value so the removed slot no longer holds a reference to it.
      storage.Values[index] = default(TValue);
    }

    protected override void ClearStorage(PackedIntKeyMapStorage<TValue> storage)
    {
      storage.PackedArray.Clear();
      int length = storage.Values.Length;
      for (int i = 0; i < length; i++)
        storage.Values[i] = default(TValue);
    }
  }
}
