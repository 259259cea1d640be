/*
 * Keeps a dictionary whose keys enumerate in the order they were added or inserted, by pairing a
 * Dictionary for lookups with a List of keys for order. Every change updates both, and enumeration
 * walks the key list and looks up each key's value in the dictionary.
 */
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public class OrderedDictionary<TKey, TValue> : IDictionary<TKey, TValue>
  {
    private readonly Dictionary<TKey, TValue> myDictionary = new Dictionary<TKey, TValue>();
    /// <summary>
    /// Keys in enumeration order; holds the same keys as myDictionary, each of them once.
    /// </summary>
    private readonly List<TKey> myList = new List<TKey>();

    public bool ContainsKey(TKey key)
    {
      return myDictionary.ContainsKey(key);
    }

    public void Add(TKey key, TValue value)
    {
      // The dictionary goes first, so a duplicate key throws here before the list is changed.
      myDictionary.Add(key, value);
      myList.Add(key);
    }

    /// <summary>
    /// Places the new key at the given position in the order; Insert(0, k, v) makes k enumerate
    /// first.
    /// </summary>
    public void Insert(int index, TKey key, TValue value)
    {
      myDictionary.Add(key, value);
      myList.Insert(index, key);
    }

    public bool Remove(TKey key)
    {
      bool result = myDictionary.Remove(key);
      // The list removal is a linear search, run only when the key was actually present.
      if (result)
        myList.Remove(key);
      return result;
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      return myDictionary.TryGetValue(key, out value);
    }

    public TValue this[TKey key]
    {
      get
      {
        return myDictionary[key];
      }
      set
      {
        // A new key goes to the end of the order; assigning to an existing key keeps its position.
        if (!myDictionary.ContainsKey(key))
          myList.Add(key);
        myDictionary[key] = value;
      }
    }

    public ICollection<TKey> Keys
    {
      // Returns the ordering list itself, so Keys follows insertion order.
      get { return myList; }
    }

    public ICollection<TValue> Values
    {
      // Values come in the dictionary's own order, which need not match the order of Keys.
      get { return myDictionary.Values; }
    }

    public void Add(KeyValuePair<TKey, TValue> item)
    {
      Add(item.Key, item.Value);
    }

    public void Clear()
    {
      myDictionary.Clear();
      myList.Clear();
    }

    public bool Contains(KeyValuePair<TKey, TValue> item)
    {
      TValue value;
      if (!TryGetValue(item.Key, out value))
        return false;
      // Values are compared with object.Equals, not with a custom comparer.
      return Equals(value, item.Value);
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      CopyTo(this, array, arrayIndex);
    }

    private static void CopyTo<T>(ICollection<T> collection, T[] array, int index)
    {
      foreach (T item in collection)
        array[index++] = item;
    }
    
    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
      if (Contains(item))
      {
        Remove(item.Key);
        return true;
      }
      return false;
    }

    public int Count
    {
      get { return myDictionary.Count; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      // Each step takes the next key from the list and pairs it with that key's current value from
      // the dictionary.
      return new ConvertedEnumerator<TKey, KeyValuePair<TKey, TValue>>(myList.GetEnumerator(),
                                                                       delegate(TKey input)
                                                                       {
                                                                         return new KeyValuePair<TKey, TValue>(input,
                                                                                                               myDictionary
                                                                                                                 [input]);
                                                                       });
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
