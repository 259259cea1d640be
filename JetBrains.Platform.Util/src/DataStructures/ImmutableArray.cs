/*
 * Wraps a private array, copied from a source sequence, into a serializable read-only list that
 * compares equal element by element. The static ImmutableArray helper's Create, ToImmutableArray
 * and FromArguments overloads each forward to the constructor for the same parameter type.
 * Collections with a known count go through a private constructor that allocates exactly that size
 * and checks the count. Plain sequences are materialised with ToArray.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.DataStructures
{
  /// <summary>
  /// Immutable collection basically just a holder for an array
  /// All operation are performed on underlying array
  /// </summary>
  [Serializable]
  public sealed class ImmutableArray<T> : IReadOnlyList<T>, IEquatable<ImmutableArray<T>>
  {
    /// <summary>
    /// Shared empty instance. The cast selects the ICollection constructor, which allocates a
    /// zero-length array.
    /// </summary>
    private static readonly ImmutableArray<T> EMPTY = new ImmutableArray<T>((ICollection<T>) EmptyArray<T>.Instance);

    /// <summary>
    /// Copies an arbitrary sequence with ToArray, so later changes to the source do not show
    /// through.
    /// </summary>
    public ImmutableArray(IEnumerable<T> data)
    {
      myArray = data.ToArray();
    }

    public ImmutableArray(ICollection<T> col) : this(col, col.Count)
    {
    }

    public ImmutableArray(IReadOnlyCollection<T> col) : this(col, col.Count)
    {
    }

    /// <summary>
    /// Fills an array of count items in one pass. A sequence shorter than count leaves i below
    /// count and raises the ArgumentException. A longer one fails on the array write at index count
    /// before that check.
    /// </summary>
    private ImmutableArray(IEnumerable<T> data, int count)
    {
      myArray = new T[count];
      int i = 0;
      foreach (T o in data)
      {
        myArray[i] = o;
        i++;
      }
      if (i != count)
        throw new ArgumentException("Count and size of collection do not match");
    }

    public static ImmutableArray<T> Empty
    {
      get { return EMPTY; }
    }

    public bool IsEmpty
    {
      get { return 0 == Count; }
    }

    /// <summary>
    /// Items are compared with object.Equals, so two different instances holding equal items in the
    /// same order are equal; a null argument gives false.
    /// </summary>
    public bool Equals(ImmutableArray<T> other)
    {
      if (other == null)
        return false;
      if (myArray.Length != other.myArray.Length)
        return false;
      for (int i = 0; i < myArray.Length; ++i)
        if (!object.Equals(myArray[i], other.myArray[i]))
          return false;
      return true;
    }

    public int Count
    {
      get { return myArray.Length; }
    }

    public T this[int index]
    {
      get
      {
        // For an empty array this throws InvalidOperationException for every index, instead of the
        // array's own index error.
        if (IsEmpty)
          throw new InvalidOperationException("Array is empty");
        return myArray[index];
      }
    }

    public int IndexOf(T value)
    {
      // An empty array answers -1 without searching; otherwise Array.IndexOf uses the element
      // type's default equality.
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
      for (int i = 0; i < myArray.Length; ++i)
        yield return myArray[i];
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      // Only the exact type ImmutableArray<T> can be equal, so an instance with a different T
      // never matches.
      if (obj.GetType() != typeof (ImmutableArray<T>))
        return false;
      return Equals((ImmutableArray<T>) obj);
    }

    public override int GetHashCode()
    {
      int result = 0;
      for (int i = 0; i < myArray.Length; ++i)
        result = result*31 + (ReferenceEquals(myArray[i], null) ? 0 : myArray[i].GetHashCode());
      return 0;
    }

    private readonly T[] myArray;
  }

  /// <summary>
  /// Helper functions to construct immutable arrays
  /// </summary>
  public static class ImmutableArray
  {
    public static ImmutableArray<T> ToImmutableArray<T>(this IEnumerable<T> enumerable)
    {
      return Create(enumerable);
    }
    
    /// <summary>
    /// These overloads let a caller whose static type is a collection reach the counted constructor
    /// rather than the ToArray path.
    /// </summary>
    public static ImmutableArray<T> ToImmutableArray<T>(this ICollection<T> enumerable)
    {
      return Create(enumerable);
    }
    
    public static ImmutableArray<T> ToImmutableArray<T>(this IReadOnlyCollection<T> enumerable)
    {
      return Create(enumerable);
    }
    
    public static ImmutableArray<T> Create<T>(IEnumerable<T> enumerable)
    {
      return new ImmutableArray<T>(enumerable);
    }
    
    public static ImmutableArray<T> Create<T>(ICollection<T> col)
    {
      return new ImmutableArray<T>(col);
    }
    
    public static ImmutableArray<T> Create<T>(IReadOnlyCollection<T> col)
    {
      return new ImmutableArray<T>(col);
    }
    
    /// <summary>
    /// The params array is passed as an ICollection, so it is copied into a new array of its
    /// length; FromArguments(1, 2) gives a two-item array.
    /// </summary>
    public static ImmutableArray<T> FromArguments<T>(params T[] array)
    {
      return Create((ICollection<T>) array);
    }
  }
}
