/*
 * Implements IDictionary and custom serialization by forwarding each member to a private
 * Dictionary. Lookup, comparer, ordering and exceptions are therefore those of Dictionary. The
 * deserialization constructor and OnDeserialization form a pair: the constructor hands the
 * SerializationInfo to the inner dictionary, and the forwarded OnDeserialization later rebuilds
 * the contents from it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.Serialization;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  /// <summary>
  /// Colling <see cref="Dictionary{TKey,TValue}"/> is not virtual enough (e.g. GetEnumerator, GetObjectData)
  /// </summary>
  [Serializable]
  [ThreadUnsafe]
  [Obsolete("No usages in ReSharper")]
  public class DictionaryWrapper<TKey, TValue> : IDictionary<TKey, TValue>, ISerializable, IDeserializationCallback {
    private readonly Dictionary<TKey, TValue> myDictionary;

    public DictionaryWrapper() {
      myDictionary = new Dictionary<TKey, TValue>();
    }

    protected DictionaryWrapper(SerializationInfo info, StreamingContext context) {
      myDictionary = new Dictionary<TKey, TValue>();
      // Stores the info in the inner dictionary's non-public field named m_siInfo through
      // reflection, in place of the dictionary's own deserialization constructor, which the
      // wrapper cannot call.
      typeof (Dictionary<TKey, TValue>).GetField("m_siInfo", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(myDictionary, info);
    }

    public DictionaryWrapper(IDictionary<TKey, TValue> dictionary)
      : this(dictionary, null) {
    }

    /// <summary>
    /// A null comparer makes Dictionary use the default comparer for TKey, and a null source
    /// dictionary makes it throw.
    /// </summary>
    public DictionaryWrapper(IDictionary<TKey, TValue> dictionary, IEqualityComparer<TKey> comparer) {
      myDictionary = new Dictionary<TKey, TValue>(dictionary, comparer);
    }

    public DictionaryWrapper(IEqualityComparer<TKey> comparer) {
      myDictionary = new Dictionary<TKey, TValue>(comparer);
    }

    public DictionaryWrapper(int capacity, IEqualityComparer<TKey> comparer) {
      myDictionary = new Dictionary<TKey, TValue>(capacity, comparer);
    }

    public DictionaryWrapper(int capacity) : this(capacity, null) {
    }

    #region IDictionary<TKey,TValue> Members

    /// <summary>
    /// Goes through the non-generic ICollection view, so the enumerator yields boxed pairs.
    /// </summary>
    IEnumerator IEnumerable.GetEnumerator() {
      return (myDictionary as ICollection).GetEnumerator();
    }

    public void CopyTo(Array array, int index) {
      (myDictionary as ICollection).CopyTo(array, index);
    }

    public void Add(TKey key, TValue value) {
      myDictionary.Add(key, value);
    }

    public void Add(KeyValuePair<TKey, TValue> item) {
      (myDictionary as ICollection<KeyValuePair<TKey, TValue>>).Add(item);
    }

    public void Clear() {
      myDictionary.Clear();
    }

    /// <summary>
    /// The key is matched through the dictionary's comparer and the value through the default
    /// comparer for TValue; Remove below uses the same matching.
    /// </summary>
    public bool Contains(KeyValuePair<TKey, TValue> item) {
      return (myDictionary as ICollection<KeyValuePair<TKey, TValue>>).Contains(item);
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex) {
      (myDictionary as ICollection<KeyValuePair<TKey, TValue>>).CopyTo(array, arrayIndex);
    }

    public bool Remove(KeyValuePair<TKey, TValue> item) {
      return (myDictionary as ICollection<KeyValuePair<TKey, TValue>>).Remove(item);
    }

    public bool ContainsKey(TKey key) {
      return myDictionary.ContainsKey(key);
    }

    public bool ContainsValue(TValue value) {
      return myDictionary.ContainsValue(value);
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator() {
      return myDictionary.GetEnumerator();
    }

    public bool Remove(TKey key) {
      return myDictionary.Remove(key);
    }

    public bool TryGetValue(TKey key, out TValue value) {
      return myDictionary.TryGetValue(key, out value);
    }

    public IEqualityComparer<TKey> Comparer {
      get { return myDictionary.Comparer; }
    }

    public int Count {
      get { return myDictionary.Count; }
    }

    /// <summary>
    /// Always reports what Dictionary reports, which is false.
    /// </summary>
    public bool IsReadOnly {
      get { return (myDictionary as ICollection<KeyValuePair<TKey, TValue>>).IsReadOnly; }
    }

    public ICollection<TKey> Keys {
      get { return myDictionary.Keys; }
    }

    public ICollection<TValue> Values {
      get { return myDictionary.Values; }
    }

    public TValue this[TKey key] {
      get { return myDictionary[key]; }
      set { myDictionary[key] = value; }
    }

    #endregion

    #region Implementation of ISerializable

    
    /// <summary>
    /// Writes the wrapped dictionary's own state, which the protected constructor reads back.
    /// </summary>
    public void GetObjectData(SerializationInfo info, StreamingContext context) {
      myDictionary.GetObjectData(info, context);
    }

    #endregion

    #region Implementation of IDeserializationCallback

    
    public void OnDeserialization(object sender) {
      myDictionary.OnDeserialization(sender);
    }

    #endregion

    #region Debug

    private static readonly Statistics Statistics = Statistics.Allocate(string.Format("Collections.Dictionary.<{0},{1}>", typeof(TKey).Name, typeof(TValue).Name));

    #endregion
  }

}
