/*
 * A one-to-many map that keeps a List of values per key in a dictionary. A key is created on its
 * first add, and Remove drops the key once its last value goes. ClearKey and RemoveValueRange can
 * leave a key with an empty list. The value comparer is used only by ContainsValue and
 * ContainsPair, while Remove relies on the list's default equality. The extension methods tie
 * additions to a Lifetime through AddBracket, pairing each with the matching removal.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util
{
    /// <summary>
    /// (TKey, TValue) map where multiple values can be associated with the same key.
    /// Note that internally the order may differ from the addition order.
    /// </summary>
    [DebuggerDisplay("Count = {Count}"), DebuggerTypeProxy(typeof(OneToListMap<,>.OneToListMapDebugView))]
    public class OneToListMap<TKey, TValue> : IOneToManyMap<TKey, TValue, IList<TValue>>
    {
        /// <summary>
        /// May be null. Enumerable.Contains then falls back to the default equality comparer.
        /// </summary>
        private readonly IEqualityComparer<TValue> myValueComparer;
        /// <summary>
        /// The lists stored here are handed out by the indexer and the enumerator without being
        /// copied. Changes made through them therefore change the map.
        /// </summary>
        private readonly Dictionary<TKey, List<TValue>> myMap;

        public OneToListMap(IEnumerable<KeyValuePair<TKey, IList<TValue>>> enumerable, [CanBeNull] IEqualityComparer<TKey> comparer)
          : this(enumerable, comparer, null)
        {
        }

        /// <summary>
        /// Each pair goes through AddValueRange, so repeated keys in the input are merged by
        /// appending rather than replaced.
        /// </summary>
        public OneToListMap(IEnumerable<KeyValuePair<TKey, IList<TValue>>> enumerable, [CanBeNull] IEqualityComparer<TKey> keyComparer, [CanBeNull] IEqualityComparer<TValue> valueComparer)
          : this(0, keyComparer, valueComparer)
        {
            foreach (var pair in enumerable)
            {
                AddValueRange(pair.Key, pair.Value);
            }
        }

        public OneToListMap(int capacity, [CanBeNull] IEqualityComparer<TKey> comparer)
          : this(capacity, comparer, null)
        {
        }

        /// <summary>
        /// Capacity sizes the key dictionary only. A null keyComparer means the dictionary uses
        /// default key equality.
        /// </summary>
        public OneToListMap(int capacity, [CanBeNull] IEqualityComparer<TKey> keyComparer, [CanBeNull] IEqualityComparer<TValue> valueComparer)
        {
            myValueComparer = valueComparer;
            myMap = new Dictionary<TKey, List<TValue>>(capacity, keyComparer);
        }

        public OneToListMap(IEnumerable<KeyValuePair<TKey, IList<TValue>>> enumerable)
          : this(enumerable, null, null)
        {
        }

        public OneToListMap([CanBeNull] IEqualityComparer<TKey> comparer)
          : this(0, comparer, null)
        {
        }

        public OneToListMap([CanBeNull] IEqualityComparer<TKey> keyComparer, [CanBeNull] IEqualityComparer<TValue> valueComparer)
          : this(0, keyComparer, valueComparer)
        {
        }

        public OneToListMap(int capacity)
          : this(capacity, null, null)
        {
        }

        public OneToListMap()
          : this(0, null, null)
        {
        }

        /// <summary>
        /// Counts keys, not values. For example, Add(k, a) followed by Add(k, b) gives 1.
        /// </summary>
        public int Count
        {
          get
          {
            return myMap.Count;
          }
        }

        public void Clear()
        {
            myMap.Clear();
        }

        public ICollection<TKey> Keys
        {
            get
            {
                return myMap.Keys;
            }
        }

        /// <summary>
        /// Wraps the key's live list, so values added to the key later show through the returned
        /// view. A missing key yields the shared Empty instance instead of throwing.
        /// </summary>
        public ValueCollection this[TKey key]
        {
          get
          {
            List<TValue> values;
            return myMap.TryGetValue(key, out values) ? new ValueCollection(values) : ValueCollection.Empty;
          }
        }

        public void AddValue(TKey key, TValue value)
        {
            Add(key, value);
        }

        /// <summary>
        /// Duplicates are allowed, and the value is appended at the end of the key's list.
        /// </summary>
        public void Add(TKey key, TValue value)
        {
            var values = GetValues(key);
            if (values == null)
            {
                values = new List<TValue>();
                myMap[key] = values;
            }
            values.Add(value);
        }

        public void InsertValue(int index, TKey key, TValue value)
        {
            var values = GetValues(key);
            if (values == null)
            {
                // A key without a list can only take index 0. For an existing key, List.Insert
                // throws for an index above its count.
                if (index != 0)
                {
                    throw new ArgumentOutOfRangeException("index", index, "Only zero index is valid for an empty list.");
                }

                values = new List<TValue>();
                myMap[key] = values;
            }
            values.Insert(index, value);
        }

        /// <summary>
        /// A new key gets its own copy of the sequence, and an empty sequence still creates the key
        /// with an empty list. The sequence is enumerated once.
        /// </summary>
        public void AddValueRange(TKey key, IEnumerable<TValue> list)
        {
            var values = GetValues(key);
            if (values != null)
            {
                values.AddRange(list);
            }
            else
            {
                myMap[key] = new List<TValue>(list);
            }
        }

        /// <summary>
        /// Returns true whenever the key exists, whether or not anything was removed. The key stays
        /// even if its list ends up empty.
        /// </summary>
        public bool RemoveValueRange(TKey key, IEnumerable<TValue> list)
        {
            var values = GetValues(key);
            if (values == null)
            {
                return false;
            }

            values.RemoveRange(list);
            return true;
        }

        public bool RemoveValue(TKey key, TValue value)
        {
            return Remove(key, value);
        }

        /// <summary>
        /// Removes only the first equal occurrence, and equality comes from List.Remove, not
        /// myValueComparer. Removing the last value also removes the key, so ContainsKey turns
        /// false.
        /// </summary>
        public bool Remove(TKey key, TValue value)
        {
            var values = GetValues(key);
            if (values == null)
            {
                return false;
            }

            bool result = values.Remove(value);
            if (!result)
            {
                return false;                
            }

            if (values.Count == 0)
            {
                RemoveKey(key);
            }
          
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
        /// Scans every key's list, so the cost grows with the total number of values.
        /// </summary>
        public bool ContainsValue(TValue value)
        {
            return this.Any(pair => pair.Value.Contains(value, myValueComparer));
        }

        public bool ContainsPair(TKey key, TValue value)
        {
            var list = GetValues(key);

            if (list == null)
            {
                return false;
            }

            return list.Contains(value, myValueComparer);
        }

        [CanBeNull]
        private List<TValue> GetValues(TKey key)
        {
            List<TValue> values;
            return myMap.TryGetValue(key, out values) ? values : null;
        }

        public ReadOnlyCollection<TValue> GetValuesCollection(TKey key)
        {
            // A missing key falls back to EmptyList's shared list, so the result is never null.
            var list = GetValues(key) ?? EmptyList<TValue>.InstanceList;
            return new ReadOnlyCollection<TValue>(list);
        }

        /// <summary>
        /// Yields each live list typed as IList&lt;TValue&gt;, so a caller can modify the map's
        /// lists through these pairs.
        /// </summary>
        public IEnumerator<KeyValuePair<TKey, IList<TValue>>> GetEnumerator()
        {
            foreach (var pair in myMap)
            {
                yield return new KeyValuePair<TKey, IList<TValue>>(pair.Key, pair.Value);
            }
        }

        /// <summary>
        /// Unlike the generic enumerator, this one yields the dictionary's own
        /// KeyValuePair&lt;TKey, List&lt;TValue&gt;&gt; items.
        /// </summary>
        IEnumerator IEnumerable.GetEnumerator()
        {
            return myMap.GetEnumerator();
        }

        /// <summary>
        /// Empties the list but keeps the key, so Count and ContainsKey still include it.
        /// </summary>
        public void ClearKey(TKey key)
        {
            if (myMap.ContainsKey(key))
                myMap[key].Clear();
        }

        [NotNull]
        public IEnumerable<TValue> Values
        {
            get
            {
                // Flattens the lists lazily at enumeration time rather than taking a snapshot.
                return myMap.Values.SelectMany(list => list);
            }
        }

        private static readonly Statistics Statistics = global::JetBrains.Util.Statistics.Allocate(string.Format("Collections.OneToListMap.<{0},{1}>", typeof(TKey).Name, typeof(TValue).Name));

        #region Types

        /// <summary>
        /// A struct view over one key's list. Reads go to the list, and every mutator, including
        /// the indexer setter, throws ReadOnlyException.
        /// </summary>
        public struct ValueCollection : IList<TValue>
        {
          /// <summary>
          /// One instance is shared by every lookup of a missing key.
          /// </summary>
          public static ValueCollection Empty = new ValueCollection(new List<TValue>());

          private readonly List<TValue> myValues;

          internal ValueCollection(List<TValue> values)
            : this()
          {
            myValues = values;
          }

          /// <summary>
          /// Returning List's struct enumerator lets foreach over this view avoid boxing an
          /// interface enumerator.
          /// </summary>
          public List<TValue>.Enumerator GetEnumerator()
          {
            return myValues.GetEnumerator();
          }

          public TValue this[int index]
          {
            get
            {
              return myValues[index];
            }
            set
            {
              throw new ReadOnlyException();
            }
          }

          public int IndexOf(TValue value)
          {
            return myValues.IndexOf(value);
          }

          public void Insert(int index, TValue item)
          {
            throw new ReadOnlyException();
          }

          public void RemoveAt(int index)
          {
            throw new ReadOnlyException();
          }

          IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
          {
            return GetEnumerator();
          }

          IEnumerator IEnumerable.GetEnumerator()
          {
            return GetEnumerator();
          }

          public void Add(TValue item)
          {
            throw new ReadOnlyException();
          }

          public void Clear()
          {
            throw new ReadOnlyException();
          }

          public bool Contains(TValue item)
          {
            return myValues.Contains(item);
          }

          public void CopyTo(TValue[] array, int arrayIndex)
          {
            myValues.CopyTo(array, arrayIndex);
          }

          public bool Remove(TValue item)
          {
            throw new ReadOnlyException();
          }

          public int Count
          {
            get
            {
              return myValues.Count;
            }
          }

          public bool IsReadOnly
          {
            get
            {
              return true;
            }
          }
        }
        #endregion

        #region Debug support

        /// <summary>
        /// Holds one key and an array copy of its values for the debugger display.
        /// </summary>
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
          public int Count
          {
            get
            {
              return myValues.Length;
            }
          }

          [DebuggerBrowsable(DebuggerBrowsableState.Never)]
          public TKey Key
          {
            get
            {
              return myKey;
            }
          }

          [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
          public TValue[] Values
          {
            get
            {
              return myValues;
            }
          }
        }

        private class OneToListMapDebugView
        {
          private readonly OneToListMapDebugViewItem[] myItems;

          /// <summary>
          /// Copies every list into an array when it is built, so the debugger shows a snapshot of
          /// the map. The item array is sized by map.Count, which equals the number of dictionary
          /// entries the loop visits.
          /// </summary>
          public OneToListMapDebugView(OneToListMap<TKey, TValue> map)
          {
            if (map == null)
            {
              throw new ArgumentNullException("map");
            }

            myItems = new OneToListMapDebugViewItem[map.Count];
            var index = 0;
            foreach (var pair in map.myMap)
            {
              myItems[index++] = new OneToListMapDebugViewItem(pair.Key, pair.Value.ToArray());
            }
          }

          [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
          public OneToListMapDebugViewItem[] Items
          {
            get
            {
              return myItems;
            }
          }
        }

        #endregion
    }

    public static class OneToListMapExtensions
    {
        /// <summary>
        /// The bracket's first delegate adds the value and the second removes it again. The removal
        /// takes the first equal value under the key, which may not be the one this call added.
        /// </summary>
        public static void Add<TKey, TValue>(this OneToListMap<TKey, TValue> map, Lifetime lifetime, [NotNull] TKey key, TValue value)
        {
            lifetime.AddBracket(
                () => map.AddValue(key, value),
                () => map.RemoveValue(key, value));
        }

        /// <summary>
        /// The undo removes by value, not by index. If an equal value sits earlier in the list,
        /// that earlier value is the one removed.
        /// </summary>
        public static void InsertValue<TKey, TValue>(this OneToListMap<TKey, TValue> map, Lifetime lifetime, int index, [NotNull] TKey key, TValue value)
        {
            lifetime.AddBracket(
                () => map.InsertValue(index, key, value),
                () => map.RemoveValue(key, value));
        }

        /// <summary>
        /// The values sequence is enumerated twice, once to add and once to remove. A lazy sequence
        /// must yield the same items both times for the undo to match.
        /// </summary>
        public static void AddRange<TKey, TValue>(this OneToListMap<TKey, TValue> map, Lifetime lifetime, [NotNull] TKey key, IEnumerable<TValue> values)
        {
            lifetime.AddBracket(
                () => map.AddValueRange(key, values),
                () => map.RemoveValueRange(key, values));
        }
    }
}
