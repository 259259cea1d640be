/*
 * Groups values into a list per key, creating a list of capacity two on a key's first value and
 * dropping the key once its last value is removed, so stored lists are never empty. A running
 * total of values is kept beside the dictionary.
 */
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public class OneToCompactListMap<TKey, TValue> :
    IOneToManyMap<TKey, TValue, List<TValue>>, IEnumerable<KeyValuePair<TKey, List<TValue>>>
  {
    private readonly Dictionary<TKey, List<TValue>> myMap = new Dictionary<TKey, List<TValue>>();

    private const int DEFAULT_LIST_CAPACITY = 2;
    /// <summary>
    /// Changed only by Add and a successful Remove; lists changed directly through the enumerator
    /// are not counted.
    /// </summary>
    private int myValueCount;

    public int ValueCount
    {
      get
      {
        return myValueCount;
      }
    }

    #region IOneToManyMap implementation

    public void Add(TKey key, TValue value)
    {
      List<TValue> list;
      if (!myMap.TryGetValue(key, out list))
      {
        list = new List<TValue>(DEFAULT_LIST_CAPACITY);
        myMap[key] = list;
      }

      list.Add(value);
      myValueCount++;
    }

    public bool Remove(TKey key, TValue value)
    {
      List<TValue> list;
      if (!myMap.TryGetValue(key, out list))
      {
        return false;
      }

      // List.Remove drops only the first equal value, so duplicates need one call each.
      bool result = list.Remove(value);
      if (result)
      {
        myValueCount--;
        if (list.Count == 0)
        {
          myMap.Remove(key);
        }
      }

      return result;
    }

    public IList<TValue> this[TKey key]
    {
      get
      {
        List<TValue> list;
        if (!myMap.TryGetValue(key, out list))
        {
          // A missing key yields a shared empty list rather than null or an exception.
          return EmptyList<TValue>.InstanceList;
        }
        return list;
      }
    }

    #endregion

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public IEnumerator<KeyValuePair<TKey, List<TValue>>> GetEnumerator()
    {
      return myMap.GetEnumerator();
    }
  }
}
