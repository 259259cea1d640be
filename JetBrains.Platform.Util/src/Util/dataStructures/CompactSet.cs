/*
 * Keeps a set as the keys of a CompactMap whose values are all null, so membership, removal and
 * enumeration are the map's own key operations. The equality comparer passed in decides which
 * items count as the same.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// A hash set kept as the keys of a <see cref="CompactMap{TKey,TValue}"/>.
  /// </summary>
  public class CompactSet<T> : ICollection<T>
  {
    [NotNull] private readonly CompactMap<T, object> myMap;

    public CompactSet() : this(null)
    {
    }

    public CompactSet([CanBeNull] IEqualityComparer<T> equalityComparer)
    {
      myMap = new CompactMap<T, object>(equalityComparer);
    }

    public IEqualityComparer<T> EqualityComparer
    {
      get { return myMap.EqualityComparer; }
    }

    public int Count
    {
      get { return myMap.Count; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    /// <summary>
    /// False when the item was already there.
    /// </summary>
    public bool Add(T item)
    {
      // Checking first lets Add report a duplicate with false instead of the ArgumentException the
      // map's Add throws.
      if (myMap.ContainsKey(item)) return false;
      myMap.Add(item, null);
      return true;
    }

    void ICollection<T>.Add(T item)
    {
      Add(item);
    }

    public bool Contains(T item)
    {
      return myMap.ContainsKey(item);
    }

    public bool Remove(T item)
    {
      return myMap.Remove(item);
    }

    public void Clear()
    {
      myMap.Clear();
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      foreach (var item in this)
        array[arrayIndex++] = item;
    }

    public IEnumerator<T> GetEnumerator()
    {
      // Items come out in the map's slot order, not the order they were added.
      foreach (var pair in myMap)
        yield return pair.Key;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
