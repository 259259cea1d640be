/*
 * A multiset in which a dictionary maps each item to the number of adds minus removes. An item
 * stays stored only while its count is at least 1, so GetItems and enumeration list only items
 * with positive counts, and Contains reduces to a count check. Custom equality comes only through
 * the capacity-and-comparer constructor.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
namespace JetBrains.Util.Collections
{
  [ThreadUnsafe]
  public class CountingSet<T> : IEnumerable<KeyValuePair<T, int>>
  {
    readonly Dictionary<T, int> mySet;

    public CountingSet()
      : this(new Dictionary<T, int>())
    {
    }

    public CountingSet(int capacity)
      : this(new Dictionary<T, int>(capacity))
    {
    }

    public CountingSet(int capacity, IEqualityComparer<T> comparer)
      : this(new Dictionary<T, int>(capacity, comparer))
    {
    }

    private CountingSet(Dictionary<T, int> set)
    {
      mySet = set;
    }

    /// <summary>
    /// Returns the new count: the first add stores 1, so adding x twice returns 1 and then 2.
    /// </summary>
    public int Add(T item)
    {
      int count;
      if (!mySet.TryGetValue(item, out count))
      {
        mySet[item] = 1;
        return 1;
      }
      mySet[item] = count + 1;
      return count + 1;
    }

    /// <summary>
    /// Returns the remaining count. Removing an absent item does nothing and returns 0, and
    /// reaching zero deletes the key rather than storing 0.
    /// </summary>
    public int Remove(T item)
    {
      int count;
      if (!mySet.TryGetValue(item, out count))
        return 0;
      
      if (count == 1)
      {
        mySet.Remove(item);
        return 0;
      }
      mySet[item] = count - 1;
      return count - 1;
    }

    public void Clear()
    {
      mySet.Clear();
    }

    public int GetCount(T item)
    {
      int count;
      if (!mySet.TryGetValue(item, out count))
        return 0;
      return count;
    }

    public bool Contains(T item)
    {
      return GetCount(item) > 0;
    }

    public IEnumerable<T> GetItems()
    {
      return mySet.Keys;
    }

    /// <summary>
    /// Returning the dictionary's struct enumerator lets foreach over the set avoid boxing, while
    /// the explicit interface versions below serve LINQ and other interface callers.
    /// </summary>
    public Dictionary<T, int>.Enumerator GetEnumerator()
    {
      return mySet.GetEnumerator();
    }

    IEnumerator<KeyValuePair<T, int>> IEnumerable<KeyValuePair<T, int>>.GetEnumerator()
    {
      return mySet.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
