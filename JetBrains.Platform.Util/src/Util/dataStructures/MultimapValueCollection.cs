/*
 * Presents the values stored for one multimap key as a read-only collection over a contiguous run
 * of the multimap's value storage, whose start index and length come from the key's entry. The
 * enumerator walks that run by position from a copy of the entry taken when it starts, while the
 * collection looks the entry up again on every member call.
 */
using System.Collections;
using System.Collections.Generic;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util.dataStructures
{
  public struct MultimapValueCollectionEnumerator<TValue> : IEnumerator<TValue>
  {
    private int myIndex;
    private int myRestCount;
    private MultimapStorage<TValue> myStorage;

    /// <summary>
    /// The entry is copied, so count changes made after enumeration starts are not seen.
    /// </summary>
    internal MultimapValueCollectionEnumerator(ValueRefEntry entry, MultimapStorage<TValue> storage)
      : this()
    {
      // Starts one before the run so the first MoveNext lands on the first value.
      myIndex = entry.Index - 1;
      myRestCount = entry.Count;
      this.myStorage = storage;
    }

    public void Dispose()
    {
      // Zeroing the remaining count makes any later MoveNext return false.
      myRestCount = 0;
      myStorage = null;
    }

    public bool MoveNext()
    {
      if (myRestCount <= 0)
        return false;

      --myRestCount;
      ++myIndex;
      return true;
    }

    public void Reset()
    {
      throw new System.NotSupportedException();
    }

    public TValue Current
    {
      get { return myStorage[myIndex]; }
    }

    object IEnumerator.Current
    {
      get { return Current; }
    }
  }

  public struct MultimapValueCollection<TKey, TValue> : ICollection<TValue>
  {
    private readonly OneToListMultimap<TKey, TValue> myMultimap;
    private readonly TKey myKey;

    private ValueRefEntry Entry
    {
      // Each access looks the key up in the multimap again, so every member reflects the current
      // run for the key.
      get { return myMultimap.BaseMap[Key]; }
    }

    internal TKey Key
    {
      get { return myKey; }
    }

    internal OneToListMultimap<TKey, TValue> Multimap
    {
      get { return myMultimap; }
    }

    internal MultimapValueCollection(OneToListMultimap<TKey, TValue> multimap, TKey key)
    {
      myMultimap = multimap;
      myKey = key;
    }

    #region ICollection<TValue> Members

    public MultimapValueCollectionEnumerator<TValue> GetEnumerator()
    {
      return new MultimapValueCollectionEnumerator<TValue>(Entry, myMultimap.ValueStorage);
    }

    IEnumerator<TValue> IEnumerable<TValue>.GetEnumerator()
    {
      return GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    /// <summary>
    /// The view is read-only; all mutators throw.
    /// </summary>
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
      var entry = Entry;
      // The run covers storage positions Index to Index + Count - 1; e.g. Index 40, Count 3 checks
      // 40, 41 and 42.
      int onePastLast = entry.Index + entry.Count;
      for (int i = entry.Index; i < onePastLast; ++i)
      {
        if (myMultimap.ValueComparer.Equals(myMultimap.ValueStorage[i], item))
          return true;
      }
      return false;
    }

    public void CopyTo(TValue[] array, int arrayIndex)
    {
      var entry = Entry;
      // Copies the run in order starting at arrayIndex.
      for (int i = 0; i < entry.Count; i++)
        array[arrayIndex + i] = myMultimap.ValueStorage[entry.Index + i];
    }

    public bool Remove(TValue item)
    {
      throw new ReadOnlyException();
    }

    public int Count
    {
      get { return Entry.Count; }
    }

    public bool IsReadOnly
    {
      get { return true; }
    }

    #endregion
  }
}
