/*
 * Implements an integer set and an integer-to-multiword map whose slots are bit-packed into a
 * ChunkPackedIntArray, as overrides that CompactMapBase uses to read and write slots. A slot keeps
 * the key in the low bits of word 0, the map's value directly above it, and one occupied flag bit
 * on top. A slot with the flag set is occupied, a slot whose first word is zero is free, and the
 * removed marker, whose first word is 1 and whose flag is clear, is removed. Each constructor sets
 * its widths and masks before calling InitStorage.
 */
using System;
using System.Runtime.CompilerServices;

namespace JetBrains.Util.DataStructures
{
  public class PackedIntSetInternal : CompactMapBase<uint, object, ChunkPackedIntArray, object>
  {
    public PackedIntSetInternal(int keyBits) : this(keyBits, 4, 0.7)
    {
    }

    /// <summary>
    /// The key width is capped at 31 so that the flag bit 1 &lt;&lt; keyBits still fits in one
    /// uint. Example: keyBits 10 gives key mask 0x3FF, flag 0x400 and 11-bit slots.
    /// </summary>
    public PackedIntSetInternal(int keyBits, int intialSlotCount, double maxLoadFactor) : base(intialSlotCount, maxLoadFactor, null, true)
    {
      if (keyBits > 31)
        throw new ArgumentOutOfRangeException();

      myKeyBits = keyBits;
      myKeyMask = (uint) (0xffffffffL >> (32 - keyBits));
      mySlotOccupiedMask = 1u << keyBits;

      InitStorage();
    }

    protected override void DoValidateKey(uint key)
    {
      // Any bit above the key width is rejected; with keyBits 10, key 1024 throws.
      if ((key & ~myKeyMask) != 0) throw new ArgumentOutOfRangeException();
    }

    protected override ChunkPackedIntArray CreateStorage(int slotCount)
    {
      return new ChunkPackedIntArray(slotCount, myKeyBits + 1);
    }

    protected override SlotState GetSlotState(ChunkPackedIntArray storage, int index, out uint key)
    {
      // A whole set slot fits in word 0, so no other word is read.
      var data = storage.GetItem(index, 0);
      key = data & myKeyMask;

      if ((data & mySlotOccupiedMask) != 0)
        return SlotState.OCCUPIED;

      // Key 0 still reads as occupied because the flag makes its word nonzero; the removed marker
      // {1} is nonzero with the flag clear.
      if (data != 0)
        return SlotState.REMOVED;

      return SlotState.FREE;
    }

    protected override object GetSlotData(ChunkPackedIntArray storage, int index)
    {
      return null;
    }

    protected override object GetValue(ChunkPackedIntArray storage, int index, object data)
    {
      return null;
    }

    protected override void SetValue(ChunkPackedIntArray storage, int index, object value)
    {
      // Keeps the key bits, drops everything else and sets the flag, then stores the array back
      // through the indexer.
      var data = storage[index];
      var words = data[0];
      words &= myKeyMask;
      words |= mySlotOccupiedMask;
      data[0] = words;
      storage[index] = data;
    }

    protected override void SetKeyAndValue(ChunkPackedIntArray storage, int index, uint key, object value)
    {
      var data = storage[index];

      // A one-word array is reused when one is present, and a new one is allocated otherwise.
      if (data != null && data.Length == 1)
      {
        data[0] = key | mySlotOccupiedMask;
        storage[index] = data;
      }
      else
        storage[index] = new[] {key | mySlotOccupiedMask};
    }

    protected override void RemoveValue(ChunkPackedIntArray storage, int index)
    {
      // The marker word 1 has the flag clear but is nonzero, which keeps removed slots apart from
      // free ones.
      storage[index] = REMOVED_VALUE;
    }

    protected override void ClearStorage(ChunkPackedIntArray storage)
    {
      storage.Clear();
    }

    private readonly int myKeyBits;
    private readonly uint myKeyMask;
    private readonly uint mySlotOccupiedMask;
    private static readonly uint[] REMOVED_VALUE = { 1 };
  }

  public class PackedIntToIntMap : CompactMapBase<uint, uint[], ChunkPackedIntArray, uint[]>
  {
    public PackedIntToIntMap(int keyBits, int valueBits) : this(keyBits, valueBits, 4, 0.7)
    {
    }

    /// <summary>
    /// Example: keyBits 20, valueBits 20 gives key mask 0xFFFFF and a 41-bit slot in two words,
    /// with the flag at bit 40, which is 1 &lt;&lt; 8 in word 1. The value takes one int, and the
    /// last-int mask is 0xFFFFF. A 32-bit key is allowed here because the flag sits in the last
    /// word.
    /// </summary>
    public PackedIntToIntMap(int keyBits, int valueBits, int intialSlotCount, double maxLoadFactor) : base(intialSlotCount, maxLoadFactor, null, true)
    {
      if (keyBits > 32)
        throw new ArgumentOutOfRangeException();

      myKeyBits = keyBits;
      myKeyMask = (uint) (0xffffffffL >> (32 - keyBits));

      myValueBits = valueBits;
      mySlotOccupiedMask = 1u << ((keyBits + valueBits) % 32);
      myValueInts = (myValueBits - 1)/32 + 1;
      myLastValueIntMask = (uint) (0xffffffffL >> (myValueInts*32 - myValueBits));

      // There is one marker array per map, sized for a full slot: word 0 is 1 and the flag is
      // clear.
      myRemovedValue = new uint[UncheckedPackedIntArray.ValueInts(myKeyBits + myValueBits + 1)];
      myRemovedValue[0] = 1;

      InitStorage();
    }

    protected override void DoValidateKey(uint key)
    {
      if ((key & ~myKeyMask) != 0) throw new ArgumentOutOfRangeException();
    }

    public int ValueBits
    {
      get { return myValueBits; }
    }

    public int ValueInts
    {
      get { return myValueInts; }
    }

    protected override ChunkPackedIntArray CreateStorage(int slotCount)
    {
      return new ChunkPackedIntArray(slotCount, myKeyBits + myValueBits + 1);
    }

    protected override SlotState GetSlotState(ChunkPackedIntArray storage, int index, out uint key)
    {
      var data = storage.GetItem(index, 0);
      key = data & myKeyMask;

      // The flag lives in the last word, so a slot of several words is read there.
      var dataStatus = storage.ValueInts == 1 ? data : storage.GetItem(index, storage.ValueInts - 1);

      if ((dataStatus & mySlotOccupiedMask) != 0)
        return SlotState.OCCUPIED;

      if (data == 0)
        return SlotState.FREE;

      return SlotState.REMOVED;
    }

    protected override uint[] GetSlotData(ChunkPackedIntArray storage, int index)
    {
      return storage[index];
    }

    /// <summary>
    /// Each value word is rebuilt from two slot words with the flag stripped. With keyBits 20,
    /// result[0] is (w0 &gt;&gt; 20) | (w1 &lt;&lt; 12).
    /// </summary>
    protected override uint[] GetValue(ChunkPackedIntArray storage, int index, uint[] data)
    {
      var result = new uint[myValueInts];
      for (int i = 0; i < result.Length; i++)
      {
        uint value;
        if (myKeyBits < 32)
        {
          value = GetDataAtWithoutOccupiedBit(data, i) >> myKeyBits;

          if (i < data.Length - 1)
            value |= GetDataAtWithoutOccupiedBit(data, i + 1) << (32 - myKeyBits);
        }
        else
          value = GetDataAtWithoutOccupiedBit(data, i + 1);

        result[i] = value;
      }
      return result;
    }

    protected override void SetValue(ChunkPackedIntArray storage, int index, uint[] value)
    {
      var data = storage[index];

      // A 32-bit key fills word 0 entirely, so that word is left as it is.
      if (myKeyBits < 32)
        data[0] &= myKeyMask;

      for (int i = 1; i < data.Length; i++)
        data[i] = 0;

      SetValueWhenCleared(data, value);

      data[data.Length - 1] |= mySlotOccupiedMask;

      storage[index] = data;
    }

    protected override void SetKeyAndValue(ChunkPackedIntArray storage, int index, uint key, uint[] value)
    {
      // A fresh zeroed array lets SetValueWhenCleared simply OR the value bits in.
      var data = new uint[storage.ValueInts];
      data[0] = key;
      SetValueWhenCleared(data, value);

      data[data.Length - 1] |= mySlotOccupiedMask;
      storage[index] = data;
    }

    protected override void RemoveValue(ChunkPackedIntArray storage, int index)
    {
      storage[index] = myRemovedValue;
    }

    private uint GetDataAtWithoutOccupiedBit(uint[] data, int index)
    {
      var value = data[index];
      // Only the last word carries the flag bit.
      if (index == data.Length - 1)
        value &= ~mySlotOccupiedMask;

      return value;
    }

    private void SetValueWhenCleared(uint[] data, uint[] value)
    {
      var valueInts = value.Length;
      // The value must have exactly myValueInts words with no bits above valueBits. An empty array
      // fails the length check before any element is indexed.
      if (valueInts != myValueInts || (value[valueInts - 1] & ~myLastValueIntMask) != 0)
        throw new ArgumentOutOfRangeException();

      var shift = myKeyBits;
      for (int i = 0; i < valueInts; i++)
      {
        var item = value[i];
        if (shift < 32)
        {
          // With keyBits 20, the low 12 bits of the value word land at the top of data[i] and its
          // high 20 bits land at the bottom of data[i + 1].
          data[i] |= item << shift;
          if (i < data.Length - 1)
            data[i + 1] |= item >> (32 - shift);
        }
        else
          data[i + 1] = item;
      }
    }

    protected override void ClearStorage(ChunkPackedIntArray storage)
    {
      storage.Clear();
    }

    private readonly int myKeyBits;
    private readonly int myValueBits;
    private readonly uint myKeyMask;
    private readonly uint mySlotOccupiedMask;
    private readonly uint[] myRemovedValue;

    private readonly int myValueInts;
    private readonly uint myLastValueIntMask;
  }
}
