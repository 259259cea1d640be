/*
 * Presents a generic ICollection<T> through the non-generic ICollection interface, delegating
 * Count and enumeration to the wrapped collection, which is held by reference.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  [Obsolete("No usages in ReSharper")]
  public class CollectionAdapter<T> : ICollection
  {
    private readonly ICollection<T> myGenericCollection;
    /// <summary>
    /// A private per-adapter object returned as SyncRoot; IsSynchronized is false, so any locking
    /// is left to callers.
    /// </summary>
    private readonly object mySentry = new object();

    public CollectionAdapter(ICollection<T> genericcollection)
    {
      myGenericCollection = genericcollection;
    }

    #region ICollection Members

    public void CopyTo(Array array, int index)
    {
      if (array == null)
      {
        throw new ArgumentNullException("array");
      }

      if (index < 0)
      {
        throw new ArgumentOutOfRangeException("index");
      }

      // Rejects copies that would overrun the array: index 3 with Count 3 into a 5-element array
      // needs 6 slots and throws.
      if ((index + myGenericCollection.Count) > array.Length)
      {
        throw new ArgumentException();
      }

      int n = 0;
      foreach (T obj in myGenericCollection)
      {
        array.SetValue(obj, index + n);
        n++;
      }
    }

    public int Count
    {
      get { return myGenericCollection.Count; }
    }

    public object SyncRoot
    {
      get { return mySentry; }
    }

    public bool IsSynchronized
    {
      get { return false; }
    }

    #endregion

    #region IEnumerable Members

    public IEnumerator GetEnumerator()
    {
      return myGenericCollection.GetEnumerator();
    }

    #endregion
  }
}
