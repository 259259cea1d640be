/*
 * Keeps a one-to-many map in which each key owns a hash set of distinct values, held in a
 * dictionary from key to JetHashSet. Add creates a key's set on first use, and Remove drops the
 * key once its set empties, so a present key never maps to an empty set and Count is the number of
 * keys that have at least one value. Reads go through the indexer, which hands out a read-only
 * wrapper, or through ValuesCollection, a live view that walks every set on each call. The
 * debugger proxy snapshots each key's set into an array, and the extension method ties one pair to
 * a Lifetime.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.Util
{
  [DebuggerDisplay("Count = {Count}")]
  [DebuggerTypeProxy(typeof(OneToSetMap<,>.OneToSetMapDebugView))]
  public class OneToSetMap<TKey, TValue> : IOneToManyMap<TKey, TValue, ICollection<TValue>>
  {
    private static readonly Statistics Statistics = Statistics.Allocate(string.Format("Collections.OneToSetMap.<{0},{1}>", typeof(TKey).Name, typeof(TValue).Name));

    /// <summary>
    /// Each key's set of values; Add creates a set and Remove deletes it, so no set is left empty.
    /// </summary>
    private readonly Dictionary<TKey, JetHashSet<TValue>> myMap;

    /// <summary>
    /// Passed to every value set that Add creates; may be null.
    /// </summary>
    private readonly IEqualityComparer<TValue> myValueComparer;

    /// <summary>
    /// Copies the key comparer, value comparer and key count, then re-adds every pair through
    /// AddRange, so the copy builds its own sets and later changes to either map don't reach the
    /// other.
    /// </summary>
    public OneToSetMap(OneToSetMap<TKey, TValue> other)
      : this(other.Count, other.myMap.Comparer, other.myValueComparer)
    {
      foreach (KeyValuePair<TKey, ICollection<TValue>> pair in other)
        AddRange(pair.Key, pair.Value);
    }

    public OneToSetMap(IEqualityComparer<TKey> keyComparer)
      : this(0, keyComparer, null)
    {
    }

    public OneToSetMap(int capacity = 0, [CanBeNull] IEqualityComparer<TKey> keyComparer = null, [CanBeNull] IEqualityComparer<TValue> valueComparer = null)
    {
      myMap = new Dictionary<TKey, JetHashSet<TValue>>(capacity, keyComparer);
      myValueComparer = valueComparer;
    }

    public void Clear()
    {
      myMap.Clear();
    }

    public int Count
    {
      get { return myMap.Count; }
    }

    [NotNull]
    public ICollection<TKey> Keys
    {
      get { return myMap.Keys; }
    }

    [NotNull]
    public ValuesCollection Values
    {
      get { return new ValuesCollection(this); }
    }

    [NotNull]
    public ICollection<TValue> this[[NotNull] TKey key]
    {
      get
      {
        JetHashSet<TValue> result;
        // A missing key gives a shared empty list instead of null, and a found set is wrapped by
        // CollectionUtil.AsReadOnly rather than returned directly.
        return myMap.TryGetValue(key, out result) ? CollectionUtil.AsReadOnly<TValue>(result) : EmptyList<TValue>.InstanceList;
      }
    }
    
    /// <summary>
    /// Returns true when at least one value was new for the key; an empty sequence returns false
    /// and creates no key.
    /// </summary>
    public bool AddRange([NotNull] TKey key, IEnumerable<TValue> values)
    {
      bool added = false;
      foreach (TValue value in values)
        added = Add(key, value) || added;
      return added;
    }

    /// <summary>
    /// Returns the result of the set's Add, which is false for a value the key already holds.
    /// </summary>
    public bool Add([NotNull] TKey key, TValue value)
    {
      JetHashSet<TValue> values = TryGetValues(key);
      // First value for this key: create its set with the shared value comparer.
      if (values == null)
      {
        values = new JetHashSet<TValue>(myValueComparer);
        myMap.Add(key, values);
      }
      return values.Add(value);
    }

    void IOneToManyMap<TKey, TValue, ICollection<TValue>>.Add(TKey key, TValue value)
    {
      Add(key, value);
    }

    /// <summary>
    /// Returns false when the key is absent or its set lacks the value.
    /// </summary>
    public bool Remove([NotNull] TKey key, TValue value)
    {
      JetHashSet<TValue> values = TryGetValues(key);
      if (values == null)
        return false;
      bool removed = values.Remove(value);
      // Drops the key when its last value goes, keeping the no-empty-set rule that Count and
      // ContainsKey depend on.
      if (values.Count == 0)
        RemoveKey(key);
      return removed;
    }

    public void RemoveKey([NotNull] TKey key)
    {
      myMap.Remove(key);
    }

    public bool ContainsKey([NotNull] TKey key)
    {
      return myMap.ContainsKey(key);
    }

    public bool ContainsPair([NotNull] TKey key, TValue value)
    {
      JetHashSet<TValue> values = TryGetValues(key);
      return values != null && values.Contains(value);
    }

    /// <summary>
    /// Returns null instead of throwing for a missing key; Add, Remove and ContainsPair branch on
    /// that null.
    /// </summary>
    private JetHashSet<TValue> TryGetValues([NotNull] TKey key)
    {
      JetHashSet<TValue> result;
      return myMap.TryGetValue(key, out result) ? result : null;
    }

    /// <summary>
    /// Yields the stored sets themselves as ICollection&lt;TValue&gt;, not the read-only wrappers
    /// the indexer returns.
    /// </summary>
    public IEnumerator<KeyValuePair<TKey, ICollection<TValue>>> GetEnumerator()
    {
      foreach (KeyValuePair<TKey, JetHashSet<TValue>> pair in myMap)
        yield return new KeyValuePair<TKey, ICollection<TValue>>(pair.Key, pair.Value);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return myMap.GetEnumerator();
    }

    /// <summary>
    /// Read-only view over the values of all keys; it holds only the owner, so every member rescans
    /// the owner's current sets.
    /// </summary>
    public class ValuesCollection : ICollection<TValue>
    {
      private readonly OneToSetMap<TKey, TValue> myOwner;

      public ValuesCollection([NotNull] OneToSetMap<TKey, TValue> owner)
      {
        if (owner == null) throw new ArgumentNullException("owner");
        myOwner = owner;
      }

      public void Add(TValue item)
      {
        throw new NotSupportedException();
      }

      public void Clear()
      {
        throw new NotSupportedException();
      }

      /// <summary>
      /// Linear scan over every key's set, stopping at the first set that holds the item.
      /// </summary>
      public bool Contains(TValue item)
      {
        foreach (ICollection<TValue> collection in myOwner.myMap.Values)
        {
          if (collection.Contains(item))
            return true;
        }
        return false;
      }

      public void CopyTo(TValue[] array, int arrayIndex)
      {
        int index = arrayIndex;
        foreach (TValue value in this)
          array[index++] = value;
      }

      public bool Remove(TValue item)
      {
        throw new NotSupportedException();
      }

      /// <summary>
      /// Sums the set sizes, so a value stored under two keys counts twice: {a: {1, 2}, b: {2}}
      /// gives 3.
      /// </summary>
      public int Count
      {
        get
        {
          var result = 0;
          foreach (ICollection<TValue> collection in myOwner.myMap.Values)
          {
            result += collection.Count;
          }
          return result;
        }
      }

      public bool IsReadOnly
      {
        get { return true; }
      }

      /// <summary>
      /// Yields values key by key, repeating a value once for each key that holds it.
      /// </summary>
      IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
      {
        foreach (ICollection<TValue> values in myOwner.myMap.Values)
          foreach (TValue value in values)
            yield return value;
      }

      public IEnumerator GetEnumerator()
      {
        return ((IEnumerable<TValue>)this).GetEnumerator();
      }
    }

    [DebuggerDisplay("Key = {Key}, Count = {Count}")]
    private struct OneToSetMapDebugViewItem
    {
      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly TKey myKey;

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      private readonly TValue[] myValues;

      public OneToSetMapDebugViewItem([NotNull] TKey key, TValue[] value)
      {
        myKey = key;
        myValues = value;
      }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      public int Count { get { return myValues.Length; } }

      [DebuggerBrowsable(DebuggerBrowsableState.Never)]
      [NotNull]
      public TKey Key
      {
        get { return myKey; }
      }

      [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
      public TValue[] Values
      {
        get { return myValues; }
      }
    }

    [SuppressMessage("Microsoft.Design", "CA1034:NestedTypesShouldNotBeVisible")]
    private class OneToSetMapDebugView
    {
      private readonly OneToSetMapDebugViewItem[] myItems;

      /// <summary>
      /// Copies each key's set into an array when the debugger builds the view; map changes made
      /// later don't show until the view is rebuilt.
      /// </summary>
      public OneToSetMapDebugView(OneToSetMap<TKey, TValue> map)
      {
        if (map == null)
          throw new ArgumentNullException("map");
        myItems = new OneToSetMapDebugViewItem[map.Count];
        int i = 0;
        foreach (var pair in map.myMap)
          myItems[i++] = new OneToSetMapDebugViewItem(pair.Key, pair.Value.ToArray());
      }

      [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
      [SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate")]
      public OneToSetMapDebugViewItem[] Items { get { return myItems; } }
    }
  }

  public static class OneToSetMapExtensions
  {
    /// <summary>
    /// Hands the lifetime an action that adds the pair and a matching action that removes the same
    /// pair, through AddBracket.
    /// </summary>
    public static void Add<TKey, TValue>(this OneToSetMap<TKey, TValue> map, Lifetime lifetime, [NotNull] TKey key, TValue value)
    {
      lifetime.AddBracket(() => map.Add(key,value),() => map.Remove(key,value));
    }
  }
}
