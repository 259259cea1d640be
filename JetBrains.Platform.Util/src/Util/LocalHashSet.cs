using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util
{
  /// <summary>
  /// A set kept in a field or local variable: a struct that creates its <see cref="JetHashSet{T}"/>
  /// only when the first item comes. Copies share the set once it exists.
  /// </summary>
  public struct LocalHashSet<T> : IEnumerable<T>
  {
    private JetHashSet<T> mySet;

    public int Count
    {
      get { return mySet == null ? 0 : mySet.Count; }
    }

    public bool IsEmpty
    {
      get { return Count == 0; }
    }

    /// <summary>
    /// False when the item was already there.
    /// </summary>
    public bool Add(T item)
    {
      if (mySet == null) mySet = new JetHashSet<T>();
      return mySet.Add(item);
    }

    public bool Contains(T item)
    {
      return mySet != null && mySet.Contains(item);
    }

    public bool Remove(T item)
    {
      return mySet != null && mySet.Remove(item);
    }

    public IEnumerator<T> GetEnumerator()
    {
      return mySet == null ? ((IEnumerable<T>) EmptyArray<T>.Instance).GetEnumerator() : mySet.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
