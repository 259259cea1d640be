using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// Each key with a set of distinct values, in a <see cref="CompactMap{TKey,TValue}"/> of <see cref="CompactSet{T}"/>.
  /// A key stays, with an empty set, when its last value is removed, until <see cref="RemoveKey"/>.
  /// </summary>
  public class CompactOneToSetMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, CompactSet<TValue>>>
  {
    private readonly CompactMap<TKey, CompactSet<TValue>> myMap;
    private readonly IEqualityComparer<TValue> myValueComparer;

    public CompactOneToSetMap() : this(0)
    {
    }

    public CompactOneToSetMap(int capacity, [CanBeNull] IEqualityComparer<TKey> keyComparer = null, [CanBeNull] IEqualityComparer<TValue> valueComparer = null)
    {
      myMap = new CompactMap<TKey, CompactSet<TValue>>(capacity, keyComparer);
      myValueComparer = valueComparer;
    }

    public int Count
    {
      get { return myMap.Count; }
    }

    public ICollection<TKey> Keys
    {
      get { return myMap.Keys; }
    }

    /// <summary>
    /// The values of the key; an empty set, not kept in the map, for a key not there.
    /// </summary>
    [NotNull]
    public CompactSet<TValue> this[TKey key]
    {
      get
      {
        CompactSet<TValue> values;
        return myMap.TryGetValue(key, out values) ? values : new CompactSet<TValue>(myValueComparer);
      }
    }

    /// <summary>
    /// False when the key already had the value.
    /// </summary>
    public bool Add(TKey key, TValue value)
    {
      CompactSet<TValue> values;
      if (!myMap.TryGetValue(key, out values))
      {
        values = new CompactSet<TValue>(myValueComparer);
        myMap.Add(key, values);
      }
      return values.Add(value);
    }

    /// <summary>
    /// False when the key did not have the value.
    /// </summary>
    public bool Remove(TKey key, TValue value)
    {
      CompactSet<TValue> values;
      return myMap.TryGetValue(key, out values) && values.Remove(value);
    }

    public bool RemoveKey(TKey key)
    {
      return myMap.Remove(key);
    }

    public bool ContainsKey(TKey key)
    {
      return myMap.ContainsKey(key);
    }

    public void Clear()
    {
      myMap.Clear();
    }

    public IEnumerator<KeyValuePair<TKey, CompactSet<TValue>>> GetEnumerator()
    {
      return myMap.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
