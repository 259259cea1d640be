/*
 * Exposes an existing dictionary for reading only. Each read member forwards to the wrapped
 * dictionary, so later changes made through the original reference show through. Each member that
 * would change contents throws CollectionReadOnlyException.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util
{
  public class ReadOnlyDictionary<TKey, TValue> : IDictionary<TKey, TValue>
  {
    private readonly IDictionary<TKey, TValue> myDictionary;

    /// <summary>
    /// The reference is kept as given, with no copy and no null check, so a null dictionary fails
    /// only when something first reads it.
    /// </summary>
    public ReadOnlyDictionary(IDictionary<TKey, TValue> dictionary)
    {
      myDictionary = dictionary;
    }

    /// <summary>
    /// The setter throws even when the key already exists, so no write reaches the wrapped
    /// dictionary through this indexer.
    /// </summary>
    public TValue this[TKey key]
    {
      get { return myDictionary[key]; }
      set { throw new CollectionReadOnlyException(); }
    }

    public void Add(TKey key, TValue value)
    {
      throw new CollectionReadOnlyException();
    }

    public void Add(KeyValuePair<TKey, TValue> item)
    {
      throw new CollectionReadOnlyException();
    }

    public void Clear()
    {
      throw new CollectionReadOnlyException();
    }

    public bool Contains(KeyValuePair<TKey, TValue> item)
    {
      return myDictionary.Contains(item);
    }

    public bool ContainsKey(TKey key)
    {
      return myDictionary.ContainsKey(key);
    }

    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
      myDictionary.CopyTo(array, arrayIndex);
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      return myDictionary.GetEnumerator();
    }

    public bool Remove(TKey key)
    {
      throw new CollectionReadOnlyException();
    }

    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
      throw new CollectionReadOnlyException();
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      return myDictionary.TryGetValue(key, out value);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable) myDictionary).GetEnumerator();
    }

    public int Count
    {
      get { return myDictionary.Count; }
    }

    public bool IsReadOnly
    {
      // Reports true whatever the wrapped dictionary reports, because every mutator here throws.
      get { return true; }
    }

    public ICollection<TKey> Keys
    {
      // The key and value collections are wrapped again, so callers cannot change the dictionary
      // through them either.
      get { return CollectionUtil.AsReadOnly(myDictionary.Keys); }
    }

    public ICollection<TValue> Values
    {
      get { return CollectionUtil.AsReadOnly(myDictionary.Values); }
    }

    /// <summary>
    /// One empty instance exists per closed generic type, and it can be shared because nothing can
    /// add to it.
    /// </summary>
    public static readonly ReadOnlyDictionary<TKey, TValue> Empty = new ReadOnlyDictionary<TKey, TValue>(new Dictionary<TKey, TValue>());
  }
}
