/*
 * Keeps a set of non-null references in one object field: null when empty, the element itself when
 * there is one, and a HashSet<T> once a second distinct element is added. Add promotes a single
 * element into a HashSet, Remove demotes it back when one element remains, and every query first
 * checks which of these three forms the field holds.
 */
namespace JetBrains.Util.DataStructures
{
  using System;
  using System.Collections;
  using System.Collections.Generic;
  using System.Linq;
  using System.Runtime.InteropServices;

  [StructLayout(LayoutKind.Auto)]
  public struct OneElementHashSetWrapper<T> : IEnumerable<T> where T : class
  {
    public void Add(T item)
    {
      Assertion.Assert(item != null, "The condition (item != null) is false.");
      if (myData == null)
      {
        myData = item;
        return;
      }

      if (myData is T)
      {
        // Equal items keep the single form, so adding the same item twice leaves Count at 1.
        if (!item.Equals(myData))
          myData = new HashSet<T> { (T)myData, item };

        return;
      }

      ((HashSet<T>)myData).Add(item);
    }

    public int Count
    {
      get
      {
        if (myData == null)
          return 0;
        if (myData is T)
          return 1;
        return ((HashSet<T>)myData).Count;
      }
    }

    public bool Contains(T item)
    {
      Assertion.Assert(item != null, "The condition (item != null) is false.");
      if (myData == null)
        return false;
      if (myData is T)
        return myData.Equals(item);
      return ((HashSet<T>)myData).Contains(item);
    }

    public IEnumerator<T> GetEnumerator()
    {
      if (myData == null)
        return EmptyEnumerator<T>.INSTANCE;
      if (myData is T)
        return SingleElementEnumerator();

      return ((HashSet<T>)myData).GetEnumerator();
    }

    private IEnumerator<T> SingleElementEnumerator()
    {
      yield return (T)myData;
    }

    public T[] ToArray()
    {
      if (myData == null)
        return EmptyArray<T>.Instance;
      if (myData is T)
        return new[] { (T)myData };
      return ((HashSet<T>)myData).ToArray();
    }

    public bool IsEmpty
    {
      // Only null means empty, because Remove clears the field when it drops the lone element and
      // shrinks a set to a single element.
      get { return myData == null; }
    }

    public bool Remove(T item)
    {
      if (myData == null)
        return false;
      if (myData is T)
      {
        if (myData.Equals(item))
        {
          myData = null;
          return true;
        }

        return false;
      }

      var set = (HashSet<T>)myData;
      var removed = set.Remove(item);
      // Removing one of two items leaves one, so the field holds that item directly again.
      if (set.Count == 1)
        myData = set.First();
      return removed;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    private object myData;
  }
}
