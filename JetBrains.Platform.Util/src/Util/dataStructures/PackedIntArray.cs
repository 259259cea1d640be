/*
 * Wraps an UncheckedPackedIntArray together with its length and bits per value, so callers don't
 * pass valueBits on each access and indexes at or past the length throw. Each element is read and
 * written as a uint array of ValueInts words, and widening the values produces a new
 * PackedIntArray instead of changing this one.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  [StructLayout(LayoutKind.Auto)]
  public struct PackedIntArray
  {
    private readonly int myLength;
    private readonly int myValueBits;
    private UncheckedPackedIntArray myArray;

    public PackedIntArray(int length, int valueBits)
    {
      // Both the length and the value width must be positive; zero or negative values are
      // rejected.
      if (length <= 0)
        throw new ArgumentOutOfRangeException();
      if (valueBits <= 0)
        throw new ArgumentOutOfRangeException();

      myLength = length;
      myValueBits = valueBits;
      myArray = new UncheckedPackedIntArray(length, valueBits);
    }

    /// <summary>
    /// Used by IncreaseValueBits to wrap an array that is already converted, without allocating
    /// again.
    /// </summary>
    private PackedIntArray(int length, int valueBits, UncheckedPackedIntArray array)
    {
      myLength = length;
      myValueBits = valueBits;
      myArray = array;
    }

    public uint[] this[int index]
    {
      get
      {
        if (index >= myLength)
          throw new ArgumentOutOfRangeException();
        // The element comes back as a uint array of ValueInts words.
        return myArray[index, myValueBits];
      }
      set
      {
        if (index >= myLength)
          throw new ArgumentOutOfRangeException();
        myArray[index, myValueBits] = value;
      }
    }

    public int Length
    {
      get { return myLength; }
    }

    public int ValueBits
    {
      get { return myValueBits; }
    }

    public int ValueInts
    {
      get { return UncheckedPackedIntArray.ValueInts(myValueBits); }
    }

    /// <summary>
    /// The target must use the same value width; the unchecked array copies the first count
    /// elements.
    /// </summary>
    public void CopyTo(PackedIntArray array, int count)
    {
      if (array.ValueBits != myValueBits)
        throw new ArgumentException();
      myArray.CopyTo(array.myArray, count, myValueBits);
    }

    public static PackedIntArray IncreaseValueBits(PackedIntArray oldArray, int newValueBits)
    {
      // The new width must be strictly larger; an equal or smaller width throws.
      if (newValueBits <= oldArray.ValueBits)
        throw new ArgumentException();
      UncheckedPackedIntArray array = UncheckedPackedIntArray.IncreaseValueBits(oldArray.myArray, oldArray.Length, oldArray.ValueBits,
                                                                     newValueBits);
      return new PackedIntArray(oldArray.Length, newValueBits, array);
    }

    public void Clear()
    {
      myArray.Clear();
    }
  }
}
