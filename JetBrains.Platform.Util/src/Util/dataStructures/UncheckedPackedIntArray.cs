/*
 * Stores fixed-width unsigned values packed bit by bit into a uint array, with the width passed to
 * each call rather than stored. A value wider than 32 bits is read and written as ValueInts(width)
 * words, low word first. The unused high bits of its last word must be zero. Equality and hashing
 * follow the identity of the data array, not its contents.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  // This data structure is unchecked indeed
  // Value bit length is constant and must be always provided in arguments
  // However this structure doesn't know about value bit length so it can be used for different sized elements simultaneously

  [StructLayout(LayoutKind.Auto)]
  public struct UncheckedPackedIntArray : IEquatable<UncheckedPackedIntArray>
  {
    private readonly uint[] myData;

    public UncheckedPackedIntArray(int length, int valueBits)
    {
      if (length <= 0)
        throw new ArgumentOutOfRangeException();
      if (valueBits <= 0)
        throw new ArgumentOutOfRangeException();
      try
      {
        // The bit count is rounded up to whole words: 10 values of 5 bits take 50 bits, giving 49
        // / 32 + 1 = 2 words.
        myData = new uint[(length * valueBits - 1) / 32 + 1];
      }
      catch (OutOfMemoryException)
      {
        long totalMem = GC.GetTotalMemory(false);
        Logger.LogError("OutOfMemory thrown when creating UncheckedPackedIntArray({0}, {1}), totalMem = {2}", length, valueBits, totalMem);
        myData = null;
        throw;
      }
    }

    public static int GetCapacityByLength(int length, int valueBits)
    {
      int intsCount = (length * valueBits - 1) / 32 + 1;
      // Counts the values that fit in the allocated words: 2 words hold 64 / 5 = 12 five-bit
      // values.
      return (intsCount * 32) / valueBits;
    }

    public UncheckedPackedIntArray(uint[] data)
    {
      myData = data;
    }

    public uint[] Data
    {
      get { return myData; }
    }

    [Pure]
    public uint GetItem(int index, int valueBits, int iSubItem)
    {
      // Returns the 32-bit sub-word iSubItem of the value. For width 5 at index 7 the value starts
      // at bit 35, which is word 1 with shift 3. Its high bits come from the next word when that
      // word exists.
      int bitIndex = index*valueBits;
      int i = bitIndex/32 + iSubItem;
      int shift = bitIndex%32;

      int valueInts = ValueInts(valueBits);
      uint result;
      if (shift == 0)
        result = myData[i];
      else
      {
        result = myData[i] >> shift;
        if (i + 1 < myData.Length)
          result = result | (myData[i + 1] << (32 - shift));
      }

      // Only the last sub-word is masked, which clears bits that belong to the following value.
      if (iSubItem == valueInts - 1)
        result &= LastIntMask(valueBits, valueInts);

      return result;
    }


    public uint[] this[int index, int valueBits]
    {
      get
      {
        {
          int bitIndex = index * valueBits;
          int byteIndex = bitIndex / 32;
          int shift = bitIndex % 32;
          int valueInts = ValueInts(valueBits);
          uint mask = LastIntMask(valueBits, valueInts);

          uint[] result = new uint[valueInts];

          for (int i = 0; i < valueInts; i++)
          {
            uint value;
            if (shift == 0)
              value = myData[byteIndex];
            else
            {
              value = myData[byteIndex] >> shift;
              if (byteIndex + 1 < myData.Length)
                value |= (myData[byteIndex + 1] << (32 - shift));
            }

            if (i == valueInts - 1)
              value &= mask;

            result[i] = value;
            ++byteIndex;
          }

          return result;
        }
      }
      set
      {
        int ints = ((valueBits - 1) / 32) + 1;
        uint mask = LastIntMask(valueBits, ints);
        // For width 40 a value has 2 words and the mask is 0xffffffff >> 24 = 0xff, so any bit
        // above bit 7 in the second word is rejected.
        if (value.Length != ints || (value[value.Length - 1] & ~mask) != 0)
          throw new ArgumentOutOfRangeException();

        int startBit = index * valueBits;
        int startIndex = startBit / 32;
        int endIndex = (startBit + valueBits - 1)/32;
        int firstShift = startBit%32;
        int i = 0;

        // Walks every word the value touches, which can be one more than its word count when it
        // starts mid-word; that extra word gets only the carry from the previous value word.
        for (; startIndex <= endIndex; startIndex++)
        {
          uint bitMask = AllOnesMask;
          if (i == 0)
            bitMask = AllOnesMask << firstShift;
          if (startIndex == endIndex)
          {
            // For width 5 at index 7, startBit is 35 and bitsLast is 8, so the mask is (ones << 3)
            // & (ones >> 24) = 0xF8, covering bits 3 to 7 of word 1.
            int bitsLast = (startBit + valueBits)%32;
            if (bitsLast != 0)
              bitMask &= AllOnesMask >> (32 - bitsLast);
          }

          uint v = 0;
          if (i < ints)
            v += value[i] << firstShift;

          if (i > 0 && firstShift > 0)
            v += value[i - 1] >> (32 - firstShift);

          // Clearing before OR-ing leaves neighbouring values in the same word untouched.
          myData[startIndex] &= ~bitMask;
          myData[startIndex] |= (v & bitMask);

          i++;
        }
      }
    }

    private const uint AllOnesMask = 0xffffffff;

    [Pure]
    public int GetCapacity(int valueBits)
    {
      return (myData.Length * 32) / valueBits;
    }

    // mask in the last int of value
    private static uint LastIntMask(int valueBits, int valueInts)
    {
      // For width 5 in one word this gives 0xffffffff >> 27 = 0x1F; for width 32 it keeps all
      // bits.
      return AllOnesMask >> (valueInts*32 - valueBits);
    }

    public static int ValueInts(int valueBits)
    {
      return ((valueBits - 1) / 32) + 1;
    }

    public void CopyTo(UncheckedPackedIntArray array, int count, int valueBits)
    {
      // Words fully covered by the first count values are copied in bulk and the rest value by
      // value: count 10 at width 5 copies 1 word, then values 6 to 9.
      int safeIntsCount = (count*valueBits)/32;
      Array.Copy(myData, array.myData, safeIntsCount);
      int remainingIndex = (safeIntsCount*32)/valueBits;
      for (int i = remainingIndex; i < count; i++)
      {
        array[i, valueBits] = this[i, valueBits];
      }
    }

    public static UncheckedPackedIntArray IncreaseValueBits(UncheckedPackedIntArray oldArray, int length, int oldValueBits, int newValueBits)
    {
      UncheckedPackedIntArray newArray = new UncheckedPackedIntArray(length, newValueBits);
      
      int newValueInts = ValueInts(newValueBits);
      int oldValueInts = ValueInts(oldValueBits);
      
      for (int i = 0; i < length; i++)
      {
        // Each value is read at the old width and padded with zero high words when the new width
        // needs more words.
        uint[] item = oldArray[i, oldValueBits];
        if (newValueInts != oldValueInts)
        {
          uint[] itemCopy = new uint[newValueInts];
          Array.Copy(item, itemCopy, item.Length);
          item = itemCopy;
        }
        newArray[i, newValueBits] = item;
      }
      return newArray;
    }

    public static bool operator ==(UncheckedPackedIntArray array1, UncheckedPackedIntArray array2) {
      // Two arrays compare equal only when they share the same data array.
      return array1.myData == array2.myData;
    }

    public static bool operator !=(UncheckedPackedIntArray array1, UncheckedPackedIntArray array2) {
      return array1.myData != array2.myData;
    }

    public void Clear() {
      for (int i = 0; i < myData.Length; i++)
        myData[i] = 0;
    }

    #region Implementation of IEquatable<UncheckedPackedIntArray>

    public bool Equals(UncheckedPackedIntArray uncheckedPackedIntArray) {
      return Equals(myData, uncheckedPackedIntArray.myData);
    }

    #endregion

    public override bool Equals(object obj) {
      if (!(obj is UncheckedPackedIntArray))
        return false;
      return Equals((UncheckedPackedIntArray) obj);
    }

    public override int GetHashCode() {
      if (myData == null)
        return 0;
      else 
        return myData.GetHashCode();
    }
  }
}
