/*
 * Maps each key to any number of values while keeping single values out of list objects. A key
 * with exactly one value lives in myValueMap, and a key with several values lives in myListMap as
 * a ChunkList. A key is meant to be in only one of the two maps. AddValue and AddValueRange move a
 * key from the value map to the list map when a second value arrives, and RemoveValue and
 * RemoveValues move it back when one value remains. Readers such as the indexer, Keys and the
 * enumerator merge both maps, and they wrap single values in one-element arrays.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Util.DataStructures
{
  public class CompactOneToListMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, IList<TValue>>>
  {
    private readonly CompactMap<TKey, IList<TValue>> myListMap;
    private readonly CompactMap<TKey, TValue> myValueMap;

    private const string ValuesInMap = "Values in map";
    private const string ValuesInLists = "Values in lists";

    public CompactOneToListMap(IEqualityComparer<TKey> equalityComparer = null)
      : this(0, equalityComparer)
    {
    }

    public CompactOneToListMap(int capacity, IEqualityComparer<TKey> equalityComparer = null)
    {
      myListMap = new CompactMap<TKey, IList<TValue>>(capacity, equalityComparer);
      myValueMap = new CompactMap<TKey, TValue>(capacity, equalityComparer);
    }

    public int Count
    {
      // Counts keys, not values, since each key sits in only one map.
      get { return myListMap.Count + myValueMap.Count; }
    }

    public void Clear()
    {
      myListMap.Clear();
      myValueMap.Clear();
    }


    public ICollection<TKey> Keys
    {
      // A read-only view over the live key collections of both maps, not a copy.
      get { return new MergedCollection<TKey>(myListMap.Keys, myValueMap.Keys); }
    }

    public IList<TValue> AllValues
    {
      get
      {
        // A new copy is built on each call: values from the lists first, then the single values.
        var result = new ChunkList<TValue>();
        foreach (KeyValuePair<TKey, IList<TValue>> pair in myListMap)
          result.AddRange(pair.Value);
        result.AddRange(myValueMap.Values);
        return result;
      }
    }


    /// <summary>
    /// Allows to get values corresponding to given key.
    /// </summary>
    /// <param name="key">Key to search values for.</param>
    /// <returns>Values, associated with given key.</returns>
    public IList<TValue> this[TKey key]
    {
      get
      {
        IList<TValue> values;
        // A multi-value key returns the stored list itself, so changes to it reach the map. A
        // single value comes back in a new one-element array that is not linked to the map, and a
        // missing key yields a shared empty list.
        if (myListMap.TryGetValue(key, out values))
          return values;
        TValue value;
        if (myValueMap.TryGetValue(key, out value))
          return new[] {value};
        return EmptyList<TValue>.InstanceList;
      }
    }

    /// <summary>
    /// Allows to add specified value to this map and associate it with given key.
    /// </summary>
    /// <param name="key">[in] Key to associate value with.</param>
    /// <param name="value">[in] Value to add.</param>
    public void AddValue(TKey key, TValue value)
    {
      IList<TValue> values;
      if (myListMap.TryGetValue(key, out values))
      {
        values.Add(value);
      }
      else
      {
        TValue val;
        if (myValueMap.TryGetValue(key, out val))
        {
          // When a second value arrives, the key is promoted: both values go into a new list, and
          // the single-value entry is removed so that the key does not stay in both maps.
          values = new ChunkList<TValue>() {val, value};
          myListMap.Add(key, values);
          myValueMap.Remove(key);
        }
        else
        {
          myValueMap.Add(key, value);
        }
      }
    }

    public void AddValueRange(TKey key, IEnumerable<TValue> values)
    {
      IList<TValue> valueList;
      if (myListMap.TryGetValue(key, out valueList))
      {
        foreach (var value in values)
          valueList.Add(value);
      }
      else
      {
        TValue val;
        if (myValueMap.TryGetValue(key, out val))
        {
          valueList = new ChunkList<TValue>() {val};
          foreach (var value in values)
            valueList.Add(value);
          myListMap.Add(key, valueList);
          myValueMap.Remove(key);
        }
        else
        {
          // An empty sequence for a new key stores an empty list under it, so ContainsKey then
          // returns true. Exactly one value goes to the single-value map.
          valueList = new ChunkList<TValue>(values);
          if (valueList.Count == 1)
            myValueMap.Add(key, valueList[0]);
          else
            myListMap.Add(key, valueList);
        }
      }
    }

    public void RemoveValue(TKey key, TValue value)
    {
      IList<TValue> valueList;
      if (myListMap.TryGetValue(key, out valueList))
      {
        valueList.Remove(value);
        // Once only one value remains, the key is demoted back into the single-value map.
        if (valueList.Count == 1)
        {
          myListMap.Remove(key);
          myValueMap.Add(key, valueList[0]);
        }
      }
      else
      {
        // A single-value key is removed only when its value is the one passed.
        TValue val;
        if (myValueMap.TryGetValue(key, out val) && Equals(val, value))
          myValueMap.Remove(key);
      }
    }

    public void ReplaceValue(TKey key, TValue oldValue, TValue newValue)
    {
      IList<TValue> valueList;
      if (myListMap.TryGetValue(key, out valueList))
      {
        // Fast ReplaceValue
        int index = valueList.IndexOf(oldValue);
        // Only the first occurrence of oldValue in the list is replaced.
        valueList[index] = newValue;
      }
      else
      {
        // The single-value branch does not compare the stored value with oldValue.
        myValueMap[key] = newValue;
      }
    }

    public void RemoveKey(TKey key)
    {
      myListMap.Remove(key);
      myValueMap.Remove(key);
    }

    public bool ContainsKey(TKey key)
    {
      return myListMap.ContainsKey(key) || myValueMap.ContainsKey(key);
    }

    public bool ContainsValue(TValue value)
    {
      // Scans every key and wraps each single value in an array, so the cost grows with the size
      // of the whole map.
      return this.Any(pair => pair.Value.Contains(value));
    }

    public bool ContainsPair(TKey key, TValue value)
    {
      IList<TValue> values;
      if (myListMap.TryGetValue(key, out values))
        return values.Contains(value);
      TValue val;
      return myValueMap.TryGetValue(key, out val) && Equals(val, value);
    }

    public IEnumerator<KeyValuePair<TKey, IList<TValue>>> GetEnumerator()
    {
      foreach (KeyValuePair<TKey, IList<TValue>> pair in myListMap)
        yield return pair;
      foreach (KeyValuePair<TKey, TValue> pair in myValueMap)
        yield return new KeyValuePair<TKey, IList<TValue>>(pair.Key, new[] {pair.Value});
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// Being a static field in a generic class, it is allocated once for each pair of type
    /// arguments, and it is named from their type names.
    /// </summary>
    private static readonly Statistics Statistics = Statistics.Allocate(string.Format(
      "Collections.CompactOneToListMap.<{0},{1}>", typeof(TKey).Name, typeof(TValue).Name));

    public void Compact()
    {
      // The casts assume every list is a ChunkList; every list stored in myListMap is created as one.
      foreach (KeyValuePair<TKey, IList<TValue>> pair in myListMap)
        ((ChunkList<TValue>) pair.Value).Compact();
      myListMap.Compact();
      myValueMap.Compact();
    }

    public void RemoveValues(TKey key, ICollection<TValue> valuesToRemove)
    {
      IList<TValue> valueList;
      if (myListMap.TryGetValue(key, out valueList))
      {
        ((ChunkList<TValue>) valueList).RemoveRange(valuesToRemove);
        // After a bulk removal, an empty list drops the key and a list with one value left is
        // demoted, just as RemoveValue does.
        if (valueList.Count == 0)
        {
          myListMap.Remove(key);
        }
        else if (valueList.Count == 1)
        {
          myListMap.Remove(key);
          myValueMap.Add(key, valueList[0]);
        }
      }
      else
      {
        TValue value;
        if (myValueMap.TryGetValue(key, out value))
        {
          if (valuesToRemove.Contains(value))
            myValueMap.Remove(key);
        }
      }
    }
  }
}
