/*
 * Read-only view over an IList<T>: reads pass straight to the wrapped list, held by reference so
 * later changes to it show through, and every mutation throws CollectionReadOnlyException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util
{
  public class ReadOnlyList<T> : IList<T>
  {
    private readonly IList<T> myList;

    public ReadOnlyList(IList<T> list)
    {
      // A null list is refused here so that no later read has to check for it.
      if (list == null)
        throw new ArgumentNullException("list");
      
      myList = list;
    }

    #region ICollection<T> Members

    public bool Contains(T item)
    {
      return myList.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      myList.CopyTo(array, arrayIndex);
    }

    public int Count
    {
      get { return myList.Count; }
    }

    public IEnumerator<T> GetEnumerator()
    {
      return myList.GetEnumerator();
    }

    public int IndexOf(T item)
    {
      return myList.IndexOf(item);
    }

    public T this[int index]
    {
      get { return myList[index]; }
      // The setter stays public because IList<T> requires an indexer with a setter, but it always
      // throws.
      set { throw new CollectionReadOnlyException(); }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable) myList).GetEnumerator();
    }

    bool ICollection<T>.IsReadOnly
    {
      get { return true; }
    }

    /// <summary>
    /// Mutators are implemented explicitly, so they are reachable only through an
    /// ICollection&lt;T&gt; or IList&lt;T&gt; reference, where IsReadOnly already reports true.
    /// </summary>
    void ICollection<T>.Add(T item)
    {
      throw new CollectionReadOnlyException();
    }

    void ICollection<T>.Clear()
    {
      throw new CollectionReadOnlyException();
    }

    bool ICollection<T>.Remove(T item)
    {
      throw new CollectionReadOnlyException();
    }

    void IList<T>.Insert(int index, T item)
    {
      throw new CollectionReadOnlyException();
    }

    void IList<T>.RemoveAt(int index)
    {
      throw new CollectionReadOnlyException();
    }

    #endregion      
  }
}
