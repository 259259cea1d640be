/*
 * Wraps a sequence as a read-only ICollection whose Count is the number given to the constructor,
 * never checked against the sequence. Enumeration goes straight to the wrapped sequence. Every
 * mutator throws CollectionReadOnlyException, and Contains and CopyTo throw NotSupportedException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics.Contracts;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util.DataStructures;


namespace JetBrains.Util.Collections
{
  [Immutable]
  public class EnumerableCollection<T> : ICollection<T>
  {
    /// <summary>
    /// Shared empty instance over EmptyList with a count of 0.
    /// </summary>
    public static readonly ICollection<T> Empty = new EnumerableCollection<T>(EmptyList<T>.InstanceList, 0);

    private readonly int myCount;
    private readonly IEnumerable<T> myEnumerable;

    public EnumerableCollection([NotNull] IEnumerable<T> enumerable, int count)
    {
      if (enumerable == null)
        throw new ArgumentNullException("enumerable");

      // Zero passes; only a negative count is rejected.
      if (count < 0)
        throw new ArgumentException("Count must be positive", "count");

      myEnumerable = enumerable;
      myCount = count;
    }

    #region ICollection<T> Member

    public void Add(T item)
    {
      throw new CollectionReadOnlyException();
    }

    public void Clear()
    {
      throw new CollectionReadOnlyException();
    }

    [System.Diagnostics.Contracts.Pure]
    public bool Contains(T item)
    {
      myEnumerable.Count();
      throw new NotSupportedException();
    }

    [System.Diagnostics.Contracts.Pure]
    public void CopyTo(T[] array, int arrayIndex)
    {
      throw new NotSupportedException();
    }

    public bool Remove(T item)
    {
      throw new CollectionReadOnlyException();
    }

    public int Count
    {
      [System.Diagnostics.Contracts.Pure] get { return myCount; }
    }

    public bool IsReadOnly
    {
      [System.Diagnostics.Contracts.Pure]
      get { return true; }
    }

    #endregion

    #region IEnumerable<T> Member

    [System.Diagnostics.Contracts.Pure]
    public IEnumerator<T> GetEnumerator()
    {
      // Each call enumerates the wrapped sequence anew, so a lazy source is evaluated again every
      // time.
      return myEnumerable.GetEnumerator();
    }

    [System.Diagnostics.Contracts.Pure]
    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion
  }
}
