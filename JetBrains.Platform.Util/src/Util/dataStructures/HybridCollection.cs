/*
 * Holds a read-only group of class references in one of three states: empty when both fields are
 * null, a single item in myItem, or several items in myItems, so the one-item case needs no
 * allocation. The list constructor picks the state from the list's count. Add, OfType and Where
 * build new instances through the constructors rather than changing this one. Query helpers test
 * myItem first, then myItems, then fall back to an empty answer. The nested Enumerator walks the
 * owner through Count and the indexer.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Runtime.InteropServices;
using JetBrains.Annotations;

namespace JetBrains.Util.DataStructures
{
  /// <summary>
  /// Specifies a generic collection which is optimized for 0 and 1 items by holding them locally as part of this struct 
  /// </summary>
  [StructLayout(LayoutKind.Auto)]
  public struct HybridCollection<T> : IEnumerable<T> where T : class
  {
    /// <summary>
    /// The default value has both fields null, which IsEmpty and Count read as zero items. The
    /// filtering methods return it when nothing matches.
    /// </summary>
    public static readonly HybridCollection<T> Empty = default(HybridCollection<T>);

    private readonly T myItem;
    private readonly IList<T> myItems;

    /// <summary>
    /// Passing null here gives a value equal to Empty, since every member tests myItem against
    /// null.
    /// </summary>
    public HybridCollection([NotNull] T item)
    {
      myItem = item;
      myItems = null;
    }

    /// <summary>
    /// Counts of 0 and 1 collapse into the empty or single-item state, so myItems is only set when
    /// items has two or more elements.
    /// </summary>
    public HybridCollection(IList<T> items)
    {
      if (items.Count == 0)
      {
        myItem = null;
        myItems = null;
        return;
      }
      if (items.Count == 1)
      {
        myItem = items[0];
        myItems = null;
        return;
      }
      myItem = null;
      myItems = items;
    }

    public bool IsEmpty
    {
      get { return myItem == null && myItems == null; }
    }

    public int Count
    {
      get
      {
        if (myItem != null) return 1;
        if (myItems != null) return myItems.Count;
        return 0;
      }
    }

    [NotNull]
    public T this[int i]
    {
      get
      {
        // In the single-item state i is not checked and any index returns myItem; otherwise the
        // stored list does the indexing.
        if (myItem != null)
          return myItem;
        return myItems[i];
      }
    }

    [Pure]
    public int IndexOf([NotNull] T item)
    {
      if (myItem != null)
      {
        if (Equals(myItem, item))
          return 0;
        return -1;
      }
      if (myItems != null)
      {
        return myItems.IndexOf(item);
      }
      return -1;
    }

    [Pure]
    public bool Contains([NotNull] T item)
    {
      if (myItem != null)
      {
        return Equals(myItem, item);
      }
      return myItems != null && myItems.Contains(item);
    }

    [Pure]
    public HybridCollection<T> Add([NotNull] T item)
    {
      // Copies every item into a new array of Count + 1 and hands it to the list constructor; e.g.
      // a plus b gives [a, b], which lands in the multi-item state while this instance stays
      // unchanged.
      var count = Count;
      if (count == 0) return new HybridCollection<T>(item);
      var newItems = new T[count + 1];
      for (var i = 0; i < count; i++)
      {
        newItems[i] = this[i];
      }
      newItems[count] = item;
      return new HybridCollection<T>(newItems);
    }

    [Pure]
    public HybridCollection<T> Add(HybridCollection<T> collection)
    {
      // Returns one operand unchanged when the other is empty; otherwise copies both into one
      // array, this collection's items first.
      var count = Count;
      if (count == 0) return collection;
      var otherCounty = collection.Count;
      if (otherCounty == 0) return this;

      var newItems = new T[count + otherCounty];
      for (var i = 0; i < count; i++)
      {
        newItems[i] = this[i];
      }
      for (var j = 0; j < otherCounty; j++)
      {
        newItems[j + count] = collection[j];
      }
      return new HybridCollection<T>(newItems);
    }

    [Pure]
    public HybridCollection<TCast> OfType<TCast>() where TCast : class, T
    {
      if (myItem != null)
      {
        if (myItem is TCast)
          return new HybridCollection<TCast>((TCast) myItem);
        return HybridCollection<TCast>.Empty;
      }
      if (myItems != null)
      {
        // first holds a lone match and collection takes over from the second match on, so the
        // result is Empty, single-item or list-backed without building a list for a single hit.
        TCast first = null;
        List<TCast> collection = null;
        foreach (var i in myItems)
        {
          if (i is TCast)
          {
            if (collection != null)
              collection.Add((TCast)i); // 3rd or more time
            else if (first == null)
              first = (TCast) i; // 1st time
            else
            {
              // 2nd time
              collection = new List<TCast> {first, (TCast) i};
              first = null;
            }
          }
        }
        if (first != null)
          return new HybridCollection<TCast>(first);
        if (collection != null)
          return new HybridCollection<TCast>(collection);
        return HybridCollection<TCast>.Empty;
      }
      return HybridCollection<TCast>.Empty;
    }

    [Pure]
    public HybridCollection<T> Where([NotNull, InstantHandle] Func<T, bool> predicate)
    {
      if (myItem != null)
      {
        // A matching single item returns this instance itself rather than a new one.
        if (predicate(myItem))
          return this;
        return HybridCollection<T>.Empty;
      }
      if (myItems != null)
      {
        // For [a, b, c] where b and c match: b goes to first, then c creates {b, c} and clears
        // first, so the list branch returns a two-item collection.
        T first = null;
        List<T> collection = null;
        foreach (var i in myItems)
        {
          if (predicate(i))
          {
            if (collection != null)
              collection.Add(i); // 3rd or more time
            else if (first == null)
              first = i; // 1st time
            else
            {
              // 2nd time
              collection = new List<T> { first, i };
              first = null;
            }
          }
        }
        if (first != null)
          return new HybridCollection<T>(first);
        if (collection != null)
          return new HybridCollection<T>(collection);
        return HybridCollection<T>.Empty;
      }
      return HybridCollection<T>.Empty;
    }

    [Pure]
    public bool Any()
    {
      return myItem != null || myItems != null;
    }

    [Pure]
    public bool Any([InstantHandle, NotNull] Func<T, bool> predicate)
    {
      if (myItem != null)
        return predicate(myItem);
      return myItems != null && System.Linq.Enumerable.Any(myItems, predicate);
    }

    [NotNull]
    [Pure]
    public T First()
    {
      if (myItem != null)
        return myItem;
      // Reached only when myItems is set, which the list constructor does only for two or more
      // items.
      if (myItems != null) 
        return System.Linq.Enumerable.First(myItems);
      throw new InvalidOperationException("Empty");
    }

    [NotNull]
    [Pure]
    public T Last()
    {
      if (myItem != null)
        return myItem;
      if (myItems != null)
        return System.Linq.Enumerable.Last(myItems);
      throw new InvalidOperationException("Empty");
    }

    [Pure]
    public T FirstOrDefault()
    {
      if (myItem != null)
        return myItem;
      if (myItems != null)
        return System.Linq.Enumerable.First(myItems);
      return null;
    }

    [Pure]
    public T FirstOrDefault([NotNull, InstantHandle] Func<T, bool> predicate)
    {
      if (myItem != null)
      {
        if (predicate(myItem))
          return myItem;
        return null;
      }
      if (myItems != null)
        return System.Linq.Enumerable.FirstOrDefault(myItems, predicate);
      return null;
    }

    [Pure]
    public T LastOrDefault()
    {
      if (myItem != null)
        return myItem;
      if (myItems != null)
        return System.Linq.Enumerable.Last(myItems);
      return null;
    }

    [Pure]
    public T LastOrDefault([NotNull, InstantHandle] Func<T, bool> predicate)
    {
      if (myItem != null)
      {
        if (predicate(myItem))
          return myItem;
        return null;
      }
      if (myItems != null)
        return System.Linq.Enumerable.LastOrDefault(myItems, predicate);
      return null;
    }

    [Pure]
    public IList<T> ResultingList()
    {
      // The single-item state allocates a one-element array on each call, the multi-item state
      // returns the stored list itself, and the empty state a shared empty list.
      if (myItem != null)
        return new[] {myItem};
      if (myItems != null)
        return myItems;
      return EmptyList<T>.InstanceList;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    IEnumerator<T> IEnumerable<T>.GetEnumerator()
    {
      return GetEnumerator();
    }

    [Serializable]
    [StructLayout(LayoutKind.Auto)]
    public struct Enumerator : IEnumerator<T>
    {
      readonly HybridCollection<T> myOwner;
      int myIndex;
      T myCurrent;

      /// <summary>
      /// Copies the owner struct; its fields are readonly, so the enumerator sees the items
      /// referenced at creation.
      /// </summary>
      internal Enumerator(HybridCollection<T> owner)
      {
        myOwner = owner;
        myIndex = 0;
        myCurrent = null;
      }

      [NotNull]
      public T Current
      {
        get
        {
          return myCurrent;
        }
      }

      [Conditional("JET_MODE_ASSERT")]
      void AssertIndex()
      {
        // myIndex 0 means MoveNext has not run, and Count + 1 is the end marker MoveNext sets. The
        // Conditional attribute drops calls unless JET_MODE_ASSERT is defined.
        if (myIndex == 0 || myIndex == myOwner.Count + 1)
          throw new InvalidOperationException("Enumeration was not started or already ended");
      }

      public void Dispose()
      {
      }

      public bool MoveNext()
      {
        // myIndex is the index of the next item to return. With Count 2, two calls yield items 0
        // and 1, and the third sets myIndex to 3 and clears Current.
        if (myIndex < myOwner.Count)
        {
          myCurrent = myOwner[myIndex];
          myIndex ++;
          return true;
        }
        myIndex = myOwner.Count + 1;
        myCurrent = null;
        return false;
      }
      object IEnumerator.Current
      {
        get { return Current; }
      }

      public void Reset()
      {
        // Returns to the start state, so the next MoveNext yields item 0 again.
        myIndex = 0;
        myCurrent = null;
      }
    }
    [Pure]
    public Enumerator GetEnumerator()
    {
      return new Enumerator(this);
    }
  }
}
