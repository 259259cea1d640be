/*
 * Collects items in a struct with no heap allocation until the first Add, then hands them out as
 * an array or a read-only ResultList. The array grows by doubling. myCount tells how many slots
 * hold items, and the indexer checks against it rather than the array length. An enumerator reads
 * the array and count it was given when it was made, so items added afterwards are not seen by it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

namespace JetBrains.Util
{
  /// <summary>
  /// A list kept in a local variable: a struct that allocates its array only when the first item comes.
  /// Copies share the array, so pass it by ref or not at all.
  /// </summary>
  [DebuggerDisplay("Count = {Count}")]
  [DebuggerTypeProxy(typeof(LocalListDebugView<>))]
  public struct LocalList<T> : IEnumerable<T>
  {
    private T[] myArray;
    private int myCount;

    public LocalList(int capacity)
    {
      // A capacity of zero or less leaves the array null, so the first Add allocates 4 slots.
      myArray = capacity > 0 ? new T[capacity] : null;
      myCount = 0;
    }

    /// <summary>
    /// Chaining to this() zeroes both fields before the items are added one by one.
    /// </summary>
    public LocalList(IEnumerable<T> items) : this()
    {
      foreach (var item in items)
        Add(item);
    }

    public int Count
    {
      get { return myCount; }
    }

    public T this[int index]
    {
      get
      {
        // The bound is myCount, so the spare slots past the last item cannot be read or written.
        if (index < 0 || index >= myCount) throw new ArgumentOutOfRangeException("index");
        return myArray[index];
      }
      set
      {
        if (index < 0 || index >= myCount) throw new ArgumentOutOfRangeException("index");
        myArray[index] = value;
      }
    }

    public void Add(T item)
    {
      // Growth example: the array gets 4 slots on the first Add, 8 on the fifth and 16 on the
      // ninth. A list made with capacity 3 grows to 6 slots.
      if (myArray == null)
        myArray = new T[4];
      else if (myCount == myArray.Length)
        Array.Resize(ref myArray, myCount * 2);
      myArray[myCount++] = item;
    }

    public void AddRange(IEnumerable<T> items)
    {
      foreach (var item in items)
        Add(item);
    }

    public void Clear()
    {
      // Only the used slots are cleared, which drops their references while the array is kept for
      // reuse.
      if (myArray != null)
        Array.Clear(myArray, 0, myCount);
      myCount = 0;
    }

    public bool Any(Func<T, bool> predicate)
    {
      for (var i = 0; i < myCount; i++)
        if (predicate(myArray[i]))
          return true;
      return false;
    }

    public T[] ToArray()
    {
      var array = new T[myCount];
      // With no items the array may be null, so the copy is skipped and an empty array is
      // returned.
      if (myCount > 0)
        Array.Copy(myArray, array, myCount);
      return array;
    }

    /// <summary>
    /// The items as a read-only list, for returning from the method that collected them.
    /// </summary>
    public ResultList ResultingList()
    {
      // ToArray copies the items, so later Adds to this list do not show in the result.
      return new ResultList(ToArray());
    }

    public Enumerator GetEnumerator()
    {
      return new Enumerator(myArray, myCount);
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      return GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public struct Enumerator : IEnumerator<T>
    {
      private readonly T[] myArray;
      private readonly int myCount;
      private int myIndex;

      internal Enumerator(T[] array, int count)
      {
        myArray = array;
        myCount = count;
        // Starting at -1 makes the first MoveNext move to index 0. Current is only meaningful
        // after MoveNext returns true.
        myIndex = -1;
      }

      public bool MoveNext()
      {
        return ++myIndex < myCount;
      }

      public T Current
      {
        get { return myArray[myIndex]; }
      }

      object IEnumerator.Current
      {
        get { return Current; }
      }

      public void Reset()
      {
        myIndex = -1;
      }

      public void Dispose()
      {
      }
    }

    /// <summary>
    /// The read-only result of a <see cref="LocalList{T}"/>.
    /// </summary>
    [DebuggerTypeProxy(typeof(ResultListDebugView<>))]
    public sealed class ResultList : System.Collections.ObjectModel.ReadOnlyCollection<T>
    {
      internal ResultList(T[] items) : base(items)
      {
      }

      /// <summary>
      /// Returns a new copy, so callers cannot write into the array the collection wraps.
      /// </summary>
      public T[] ToArray()
      {
        var array = new T[Count];
        CopyTo(array, 0);
        return array;
      }
    }
  }
}
