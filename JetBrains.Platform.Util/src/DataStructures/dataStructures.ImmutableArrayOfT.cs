namespace JetBrains.dataStructures
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using JetBrains.Annotations;
  using JetBrains.Util;

  /// <summary>
  /// Immutable read-only collection on top of Array-s. This, unline arrays, implements a
  /// <see cref="IEquatable{ImmutableArray}"/> interface so you can safely switch array-based
  /// dictionary to the collection.
  /// <p><b>Beware:</b> Unlike arrays, this class allows no index at all on an empty array;
  /// an <see cref="InvalidOperationException"/> will be thrown.</p>
  /// </summary>
  /// <typeparam name="T">type of the array items.</typeparam>
  [Serializable]
  public sealed class ImmutableArray<T> : IReadOnlyList<T>, IEquatable<ImmutableArray<T>>
  {
    /// <summary>
    /// Shared singleton returned by Empty, so all empty results are one instance.
    /// </summary>
    private static readonly ImmutableArray<T> EMPTY =
      new ImmutableArray<T>((ICollection<T>) EmptyArray<T>.Instance);

    private readonly T[] myArray;

    /// <summary>
    /// Enumerates the specified data in one pass. Please notice that this constructor
    /// does not check the count of the data, so it must be exactly same as the number of
    /// elements in the collection.
    /// </summary>
    /// <param name="data">The data.</param>
    public ImmutableArray([NotNull] IEnumerable<T> data)
    {
      // Copies the input, so later changes to the source never show through.
      myArray = data.ToArray();
    }

    /// <summary>
    /// Nice and fast way to construct the ImmutableArray given already computed size.
    /// </summary>
    /// <param name="col">The collection to copy over.</param>
    public ImmutableArray([NotNull] ICollection<T> col) : this (col, col.Count)
    {
    }

    public ImmutableArray([NotNull] IReadOnlyCollection<T> col) : this(col, col.Count)
    {
    }

    /// <summary>
    /// Count sizes the buffer up front; an enumeration yielding more items throws
    /// IndexOutOfRangeException at the write, fewer throws ArgumentException below.
    /// </summary>
    private ImmutableArray([NotNull] IEnumerable<T> data, int count)
    {
      myArray = new T[count];
      int i = 0;
      foreach (var t in data)
      {
        myArray[i] = t;
        i++;
      }
      // Catches collections whose Count differs from what they actually enumerate.
      if (i != count)
        throw new ArgumentException("Count and size of collection do not match");
    }

    /// <summary>
    /// Gets an empty array.
    /// </summary>
    /// <value>The empty.</value>
    [NotNull]
    public static ImmutableArray<T> Empty
    {
      get { return EMPTY; }
    }

    /// <summary>
    /// Gets the value indicating that the array is empty.
    /// <para>An empty array does not support item accessors via offset.</para>
    /// </summary>
    /// <seealso cref="this"/>
    public bool IsEmpty 
    {
      get { return 0 == Count; }
    }

    #region IEquatable<ImmutableArray<T>> Member

    /// <summary>
    /// Element-wise comparison with object.Equals, so two arrays with equal items in the same order
    /// are equal even if they are different instances.
    /// </summary>
    public bool Equals(ImmutableArray<T> other)
    {
      if (other == null)
        return false;
      if (myArray.Length != other.myArray.Length)
        return false;
      for (int i = 0; i < myArray.Length; i++)
      {
        if (!Equals(myArray[i], other.myArray[i]))
          return false;
      }
      return true;
    }

    public int Count
    {
      get { return myArray.Length; }
    }

    /// <summary>
    /// Gets the item at the specified index.
    /// <p><b>Notice:</b> This accessor does not work when <see cref="IsEmpty"/> is <c>true</c>.</p>
    /// </summary>
    /// <exception cref="InvalidOperationException">
    /// Index cannot be applied to an empty array.</exception> 
    public T this[int index]
    {
      get
      {
        // Checked before indexing so an empty array throws InvalidOperationException for any
        // index, not IndexOutOfRangeException.
        if (IsEmpty)
          throw new InvalidOperationException("Array is empty");
        return myArray[index];
      }
    }

    public int IndexOf(T value)
    {
      // Short-circuits empty arrays; Array.IndexOf would also give -1 here.
      if (IsEmpty)
        return -1;
      return Array.IndexOf(myArray, value);
    }

    public bool Contains(T value)
    {
      return IndexOf(value) >= 0;
    }

    public IEnumerator<T> GetEnumerator()
    {
      for (int i = 0; i < myArray.Length; i++)
        yield return myArray[i];
    }

    #endregion

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public override bool Equals(Object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;

      if (ReferenceEquals(this, obj))
        return true;

      // Exact type match, so values of other types never compare equal even when they hold the
      // same items.
      if (obj.GetType() != typeof (ImmutableArray<T>))
        return false;

      return Equals((ImmutableArray<T>) obj);
    }

    /// <summary>
    /// Serves as a hash function for a particular type.-
    /// </summary>
    /// <returns>
    /// A hash code for the current ReadonlyCollection`1.
    /// </returns>
    public override int GetHashCode()
    {
      // Order-sensitive polynomial hash consistent with Equals; for items hashing to 1 and 2 the
      // result is 1*31 + 2 = 33, and null items count as 0.
      int result = 0;
      for (int i = 0; i < myArray.Length; i++)
      {
        result = result*31 + (ReferenceEquals(myArray[i], null) ? 0 : myArray[i].GetHashCode());
      }
      return result;
    }
  }
}
