/*
 * Holds a map's parallel key and value lists, presized to length, plus a 2-bit state for each
 * slot, packed 16 states per int in SlotStates.
 */
using System.Runtime.InteropServices;

namespace JetBrains.Util.DataStructures
{
  [StructLayout(LayoutKind.Auto)]
  public struct CompactMapStorage<TKey, TValue>
  {
    public readonly ChunkList<TKey> Keys;
    public readonly ChunkList<TValue> Values;
    public readonly ChunkList<int> SlotStates;

    public CompactMapStorage(int length)
    {
      var listCapacity = length;
      Keys = new ChunkList<TKey>(listCapacity);
      Values = new ChunkList<TValue>(listCapacity);
      // Length 20 needs 40 bits, so (39 / 32) + 1 = 2 ints.
      SlotStates = new ChunkList<int>((listCapacity * 2 - 1) / 32 + 1);
    }

    public int GetSlotState(int index)
    {
      var i = index / 16;
      // Slot 20 lives in int 1 at bit offset 8, and its state occupies bits 8 and 9.
      var j = (index % 16) * 2;
      var state = SlotStates[i];
      return (state >> j) & 3;
    }

    public void SetSlotState(int index, int state)
    {
      var i = index / 16;
      var j = (index % 16) * 2;
      var targetBitsMask = 3 << j;
      var value = SlotStates[i];
      value &= ~targetBitsMask;
      // The state must fit in two bits; a larger value would also set bits belonging to the next
      // slot.
      value |= state << j;
      SlotStates[i] = value;
    }
  }
}
