/*
 * Maps each key to a list of values, keeping keys ordered by a SortedDictionary and its comparer.
 * Adding creates a key's list on first use through the private GetValues lookup. RemoveValue drops
 * a key once its list empties, while ClearKey keeps the key with an empty list. Readers get
 * read-only wrappers or the shared empty list. A debugger proxy snapshots each list into an array.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  [DebuggerDisplay("Count = {Count}")]
  [DebuggerTypeProxy(typeof (SortedOneToListMap<,>.OneToListMapDebugView))]
  public class SortedOneToListMap<TKey, TValue> : IEnumerable<KeyValuePair<TKey, IList<TValue>>>
  {
    /// <summary>
    /// Static fields of a generic class exist once per closed type, so each TKey/TValue pair gets
    /// its own counter named after both type names.
    /// </summary>
    private static readonly Statistics Statistics =
      JetBrains.Util.Statistics.Allocate(String.Format("Collections.OneToListMap.<{0},{1}>",
                                                       typeof (TKey).Name, typeof (TValue).Name));

    private readonly SortedDictionary<TKey, List<TValue>> myMap;

    /// <summary>
    /// Keys repeated in the input are merged, because AddValueRange appends to the list already
    /// stored for that key.
    /// </summary>
    public SortedOneToListMap(IEnumerable<KeyValuePair<TKey, IList<TValue>>> enumerable, IComparer<TKey> comparer)
      : this(comparer)
    {
      foreach (var pair in enumerable)
      {
        AddValueRange(pair.Key, pair.Value);
      }
    }

    public SortedOneToListMap(IComparer<TKey> comparer)
    {
      myMap = new SortedDictionary<TKey, List<TValue>>(comparer);
    }

    /// <summary>
    /// A null comparer makes SortedDictionary fall back to Comparer&lt;TKey&gt;.Default, so TKey
    /// must then be comparable.
    /// </summary>
    public SortedOneToListMap() : this(null)
    {
    }

    public int Count
    {
      get { return myMap.Count; }
    }

    public void Clear()
    {
      myMap.Clear();
    }

    public ICollection<TKey> Keys
    {
      get { return myMap.Keys; }
    }

    /// <summary>
    /// Never returns null. A missing key yields the shared empty list. A present key yields a
    /// read-only wrapper over the stored list, which reflects later additions.
    /// </summary>
    [NotNull]
    public IList<TValue> this[TKey key]
    {
      get
      {
        List<TValue> result;
        return myMap.TryGetValue(key, out result) ? ((IList<TValue>) result.AsReadOnly()) : EmptyList<TValue>.InstanceList;
      }
    }

    public void Add(TKey key, TValue value)
    {
      AddValue(key, value);
    }

    public void AddValue(TKey key, TValue value)
    {
      var collection = GetValues(key);
      if (collection == null)
      {
        collection = new List<TValue>();
        myMap[key] = collection;
      }
      collection.Add(value);
    }

    /// <summary>
    /// An empty range still creates the key, leaving it mapped to an empty list.
    /// </summary>
    public void AddValueRange(TKey key, IEnumerable<TValue> list)
    {
      var collection = GetValues(key);
      if (collection == null)
      {
        collection = new List<TValue>();
        myMap[key] = collection;
      }
      collection.AddRange(list);
    }

    /// <summary>
    /// List.Remove drops only the first equal item: with [a, a], one call leaves [a]. The key is
    /// removed only when its list reaches zero items.
    /// </summary>
    public bool RemoveValue(TKey key, TValue value)
    {
      var values = GetValues(key);
      if (values == null)
        return false;
      var result = values.Remove(value);
      if (!result)
        return false;
      if (values.Count == 0)
        RemoveKey(key);
      return true;
    }

    public bool RemoveKey(TKey key)
    {
      return myMap.Remove(key);
    }

    public bool ContainsKey(TKey key)
    {
      return myMap.ContainsKey(key);
    }

    /// <summary>
    /// Linear scan over every stored list.
    /// </summary>
    public bool ContainsValue(TValue value)
    {
      foreach (var pair in this)
      {
        if (pair.Value.Contains(value))
        {
          return true;
        }
      }
      return false;
    }

    public bool ContainsPair(TKey key, TValue value)
    {
      var values = GetValues(key);
      return values != null && values.Contains(value);
    }

    [CanBeNull]
    private List<TValue> GetValues(TKey key)
    {
      List<TValue> result;
      return myMap.TryGetValue(key, out result) ? result : null;
    }

    public ReadOnlyCollection<TValue> GetValuesCollection(TKey key)
    {
      var list = GetValues(key) ?? (IList<TValue>) EmptyList<TValue>.InstanceList;
      return new ReadOnlyCollection<TValue>(list);
    }

    /// <summary>
    /// Pairs come in comparer order. Each value is the stored list itself typed as IList, not a
    /// read-only wrapper.
    /// </summary>
    public IEnumerator<KeyValuePair<TKey, IList<TValue>>> GetEnumerator()
    {
      foreach (var pair in myMap)
        yield return new KeyValuePair<TKey, IList<TValue>>(pair.Key, pair.Value);
    }

    /// <summary>
    /// Walks the inner dictionary directly, so items are KeyValuePair&lt;TKey,
    /// List&lt;TValue&gt;&gt; rather than the IList pairs of the generic enumerator.
    /// </summary>
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator()
    {
      return ((System.Collections.IEnumerable) myMap).GetEnumerator();
    }

    /// <summary>
    /// Unlike RemoveValue, this keeps the key: ContainsKey stays true and the indexer returns an
    /// empty list. Unknown keys are ignored.
    /// </summary>
    public void ClearKey(TKey key)
    {
      if (myMap.ContainsKey(key))
        myMap[key].Clear();
    }

    [DebuggerDisplay("Key = {Key}, Count = {Count}")]
    private struct OneToListMapDebugViewItem 
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly TKey myKey;
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly TValue[] myValues;

      public OneToListMapDebugViewItem(TKey key, TValue[] value)
      {
        myKey = key;
        myValues = value;
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int Count { get { return myValues.Length; } }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public TKey Key { get { return myKey; } }

      [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
      public TValue[] Values { get { return myValues; } }
    }

    private class OneToListMapDebugView
    { 
      private readonly OneToListMapDebugViewItem[] myItems;
      
      /// <summary>
      /// Copies each list with ToArray, so the debugger view is a snapshot taken when the proxy is
      /// built.
      /// </summary>
      public OneToListMapDebugView(SortedOneToListMap<TKey, TValue> map)
      {
        if (map == null)
          throw new ArgumentNullException("map");

        myItems = new OneToListMapDebugViewItem[map.Count];

        var index = 0;
        foreach (var item in map.myMap)
          myItems[index++] = new OneToListMapDebugViewItem(item.Key, item.Value.ToArray());
      }

      [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
      public OneToListMapDebugViewItem[] Items { get { return myItems; } }
    }
  }
}
