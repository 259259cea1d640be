/*
 * A single shared instance per key and value type pair is reachable through Instance, since the
 * constructor is private. Every read answers as an empty dictionary: Count 0, no key found,
 * nothing enumerated. Every write throws NotSupportedException, matching IsReadOnly being true.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Application
{
  /// <summary>
  /// One shared dictionary that is always empty and cannot be changed.
  /// </summary>
  public sealed class EmptyDictionary<TKey, TValue> : IDictionary<TKey, TValue>
  {
    public static readonly EmptyDictionary<TKey, TValue> Instance = new EmptyDictionary<TKey, TValue>();

    private EmptyDictionary()
    {
    }

    public IEnumerator<KeyValuePair<TKey, TValue>> GetEnumerator()
    {
      // An iterator with only yield break ends at once, so enumeration yields nothing.
      yield break;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public void Add(KeyValuePair<TKey, TValue> item)
    {
      throw new NotSupportedException("The empty dictionary is read-only.");
    }

    public void Clear()
    {
      throw new NotSupportedException("The empty dictionary is read-only.");
    }

    public bool Contains(KeyValuePair<TKey, TValue> item)
    {
      return false;
    }

    /// <summary>
    /// With no entries, nothing is copied, and the array and index are not checked.
    /// </summary>
    public void CopyTo(KeyValuePair<TKey, TValue>[] array, int arrayIndex)
    {
    }

    public bool Remove(KeyValuePair<TKey, TValue> item)
    {
      throw new NotSupportedException("The empty dictionary is read-only.");
    }

    public int Count
    {
      get { return 0; }
    }

    public bool IsReadOnly
    {
      get { return true; }
    }

    public bool ContainsKey(TKey key)
    {
      return false;
    }

    public void Add(TKey key, TValue value)
    {
      throw new NotSupportedException("The empty dictionary is read-only.");
    }

    public bool Remove(TKey key)
    {
      throw new NotSupportedException("The empty dictionary is read-only.");
    }

    public bool TryGetValue(TKey key, out TValue value)
    {
      // An out parameter must be set, so it gets the type's default before reporting a miss.
      value = default(TValue);
      return false;
    }

    public TValue this[TKey key]
    {
      // No key is ever present, so every lookup fails as a missing key would in Dictionary.
      get { throw new KeyNotFoundException(); }
      set { throw new NotSupportedException("The empty dictionary is read-only."); }
    }

    public ICollection<TKey> Keys
    {
      // A new empty array each call; arrays are fixed-size collections, so adding through Keys or
      // Values throws.
      get { return new TKey[0]; }
    }

    public ICollection<TValue> Values
    {
      get { return new TValue[0]; }
    }
  }
}
