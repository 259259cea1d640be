/*
 * Stores a growable list of uints in an UncheckedPackedIntArray, using slot 0 for the count and
 * slots 1 onward for the items. The struct doesn't store its value width, so every call must pass
 * the same valueBits the list was built with. Add and SetCapacity may allocate a larger array and
 * return a new list, so callers must keep the returned value, while Remove and the count update
 * write in place. AsReadOnlyList and its enumerator read through a copy of the struct, and
 * equality defers to the underlying array.
 */
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// A list of uints that are stored with packing that are specifiable at the time of each operation.
  /// </summary>
  /// <remarks>
  /// When increasing valueBits, the time and memory costs are proportional to the total packed
  /// data size. So this is not very suitable for collections that contain a single item 
  /// of very large size together with other items of small size.
  /// </remarks> 
  [StructLayout(LayoutKind.Auto)]
  public struct PackedIntArrayList
  {
    /// <summary>
    /// Slot 0 holds the count; item i lives in slot i + 1.
    /// </summary>
    private UncheckedPackedIntArray myArray;

    public PackedIntArrayList(int valueBits, int initialCapacity)
    {
      // Each item is written as a single uint, so widths above 32 bits are refused.
      if (valueBits > 32)
        throw new System.ArgumentOutOfRangeException();

      // One extra slot holds the count.
      myArray = new UncheckedPackedIntArray(initialCapacity + 1, valueBits);
    }

    private PackedIntArrayList(UncheckedPackedIntArray array)
    {
      myArray = array;
    }

    [Pure]
    public int GetCount(int valueBits)
    {
      // The count is the first word of slot 0.
      return (int) myArray.GetItem(0, valueBits, 0);
    }

    /// <summary>
    /// Reuses the slot-0 array from the getter when it has the right number of words, otherwise
    /// builds a new one, then writes the count into its first word.
    /// </summary>
    private void SetCount(int count, int valueBits)
    {
      int valueInts = UncheckedPackedIntArray.ValueInts(valueBits);
      uint[] newData = myArray[0, valueBits];
      if (newData != null && newData.Length == valueInts)
      {
        newData[0] = (uint) count;
        myArray[0, valueBits] = newData;
      }
      else
      {
        newData = new uint[valueInts];
        newData[0] = (uint) count;
        myArray[0, valueBits] = newData;
      }
    }

    /// <summary>
    /// Returns this when the rounded capacity is unchanged and a new list otherwise; a capacity
    /// below the current count throws.
    /// </summary>
    public PackedIntArrayList SetCapacity(int capacity, int valueBits)
    {
      int count = GetCount(valueBits);
      if (capacity < count)
        throw new System.ArgumentOutOfRangeException();

      // Compares capacities after the unchecked array's own rounding for capacity + 1 slots, so a
      // request that rounds to the current size allocates nothing.
      int capacity2 = UncheckedPackedIntArray.GetCapacityByLength(capacity + 1, valueBits);
      if (myArray.GetCapacity(valueBits) == capacity2)
        return this;

      var array = new UncheckedPackedIntArray(capacity + 1, valueBits);
      // Copies the count slot plus count items.
      myArray.CopyTo(array, count + 1, valueBits);
      return new PackedIntArrayList(array);
    }

    /// <summary>
    /// Doubles the capacity when full. For example, with 4 items in 4 slots, capacity grows to 8.
    /// With a capacity of 0, capacity grows to 1.
    /// </summary>
    public PackedIntArrayList Add(uint value, int valueBits)
    {
      PackedIntArrayList result = this;
      int count = GetCount(valueBits);
      // Item capacity, which excludes the count slot.
      int capacity = myArray.GetCapacity(valueBits) - 1;
      if (count >= capacity)
        result = SetCapacity(System.Math.Max(capacity * 2, 1), valueBits);
      // Writes through result, which may be the newly allocated list rather than this one.
      result.myArray[count + 1, valueBits] = new[] {value};
      // The count is raised only after the item is written.
      result.SetCount(count + 1, valueBits);
      return result;
    }

    /// <summary>
    /// Removes only the first match and shifts later items down one slot in place; returns false
    /// when the value is absent.
    /// </summary>
    public bool Remove(uint value, int valueBits)
    {
      int count = GetCount(valueBits);
      for (int i = 0; i < count; i++)
      {
        // Compares the item's first word, which holds its whole value because widths are limited
        // to 32 bits.
        if (myArray.GetItem(i + 1, valueBits, 0) == value)
        {
          for (int j = i + 1; j < count; j++)
            myArray[j, valueBits] = myArray[j + 1, valueBits];
          SetCount(count - 1, valueBits);
          return true;
        }
      }
      return false;
    }

    /// <summary>
    /// Item-level access that skips the count slot.
    /// </summary>
    private uint this[int index, int valueBits]
    {
      get
      {
        return myArray.GetItem(index + 1, valueBits, 0);
      }
      set
      {
        myArray[index + 1, valueBits] = new[] {value};
      }
    }

    [Conditional("JET_MODE_ASSERT")]
    private void AssertIndexInRange(int index, int valueBits)
    {
      if (index >= GetCount(valueBits))
        throw new System.ArgumentOutOfRangeException();
    }

    public bool Contains(uint value, int valueBits)
    {
      int count = GetCount(valueBits);
      for (int i = 0; i < count; i++)
      {
        uint value2 = this[i, valueBits];
        if (value2 == value)
          return true;
      }
      return false;
    }

    /// <summary>
    /// Re-encodes every slot of the capacity, the count slot included, at the wider width and wraps
    /// the result in a new list.
    /// </summary>
    public PackedIntArrayList IncreaseValueBits(int oldValueBits, int newValueBits)
    {
      UncheckedPackedIntArray array = UncheckedPackedIntArray.IncreaseValueBits(myArray, myArray.GetCapacity(oldValueBits), oldValueBits, newValueBits);
      return new PackedIntArrayList(array);
    }

    /// <summary>
    /// The view reads with the given width and throws on every attempt to change it.
    /// </summary>
    public IList<uint> AsReadOnlyList(int valueBits)
    {
      return new MyList(this, valueBits);
    }

    [StructLayout(LayoutKind.Auto)]
    private struct MyList : IList<uint>
    {
      /// <summary>
      /// A copy of the list struct made when the view is created; if Add later returns a list with
      /// a new array, the view still reads the old one.
      /// </summary>
      private readonly PackedIntArrayList myList;
      private readonly int myValueBits;

      public MyList(PackedIntArrayList list, int valueBits)
      {
        myList = list;
        myValueBits = valueBits;
      }

      public int Count
      {
        get { return myList.GetCount(myValueBits); }
      }

      public bool IsReadOnly
      {
        get { return true; }
      }

      public IEnumerator<uint> GetEnumerator()
      {
        return new MyEnumerator(myList, myValueBits);
      }

      IEnumerator IEnumerable.GetEnumerator()
      {
        return GetEnumerator();
      }

      public bool Contains(uint item)
      {
        foreach (uint value in this)
          if (value == item)
            return true;
        return false;
      }

      public void CopyTo(uint[] array, int arrayIndex)
      {
        foreach (uint value in this)
          array[arrayIndex++] = value;
      }

      public int IndexOf(uint item)
      {
        int count = myList.GetCount(myValueBits);
        for (int i = 0; i < count; i++)
        {
          if (myList[i, myValueBits] == item)
            return i;
        }
        return -1;
      }

      public uint this[int index]
      {
        get { return myList[index, myValueBits]; }
        set { throw new System.NotSupportedException(); }
      }

      public void Add(uint item)
      {
        throw new System.NotSupportedException();
      }

      public bool Remove(uint item)
      {
        throw new System.NotSupportedException();
      }

      public void Clear()
      {
        throw new System.NotSupportedException();
      }

      public void Insert(int index, uint item)
      {
        throw new System.NotSupportedException();
      }

      public void RemoveAt(int index)
      {
        throw new System.NotSupportedException();
      }
    }

    [StructLayout(LayoutKind.Auto)]
    private struct MyEnumerator : IEnumerator<uint>
    {
      private readonly PackedIntArrayList myList;
      private readonly int myValueBits;
      private int myIndex;
      private readonly int myCount;

      public MyEnumerator(PackedIntArrayList list, int valueBits)
      {
        myList = list;
        myValueBits = valueBits;
        // The count is fixed when the enumerator is created.
        myCount = myList.GetCount(myValueBits);
        myIndex = -1;
      }

      public uint Current
      {
        get { return myList[myIndex, myValueBits]; }
      }

      public bool MoveNext()
      {
        // Starts at -1, so the first MoveNext lands on item 0.
        return ++myIndex < myCount;
      }

      public void Reset()
      {
        myIndex = -1;
      }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      public void Dispose()
      { }
    }

    /// <summary>
    /// Two lists are equal when their underlying arrays are equal under that array's own equality.
    /// </summary>
    public static bool operator ==(PackedIntArrayList list1, PackedIntArrayList list2)
    {
      return list1.myArray == list2.myArray;
    }

    public static bool operator !=(PackedIntArrayList list1, PackedIntArrayList list2)
    {
      return list1.myArray != list2.myArray;
    }

    public override int GetHashCode()
    {
      return myArray.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      if (!(obj is PackedIntArrayList))
        return false;
      return myArray.Equals(((PackedIntArrayList) obj).myArray);
    }
  }
}
