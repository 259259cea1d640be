/*
 * Wraps a JetHashSet with a comparer and the last added item so that items can only be appended in
 * non-decreasing order. Both seeded constructors walk the initial items once and throw
 * ArgumentException when an item compares lower than the one before it. They then record the final
 * item as the bar for later additions. Add checks each new item against that bar before handing it
 * to the hash set, while Clear and Remove always throw ReadOnlyException. Lookups, copying,
 * counting and enumeration go straight to the inner set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

using JetBrains.Util.DataStructures;

namespace System.Collections.Generic
{
  /// <summary>
  /// A <see cref="HashSet{T}"/> that keeps its elements in sorted order. Sorting is
  /// dependent on the provided comparer and the order is defined by the collection
  /// initializer. Only adding (unsorted) to end is allowed, otherwise an exception
  /// would be thrown.
  /// </summary>
  public class JetHashSetSorted<TItem> : ICollection<TItem>
  {
    public JetHashSetSorted()
    {
      myHashSet = new JetHashSet<TItem>();
      myComparer = Comparer<TItem>.Default;
    }

    public JetHashSetSorted (
      [NotNull] ICollection<TItem> collection,
      IEqualityComparer<TItem> equator = null,
      IComparer<TItem> comparer = null) 
    {
      if (collection == null) throw new ArgumentNullException("collection");
      // The resolved comparer is stored in the field for Add and also in the local, so the
      // ordering check below uses the same comparer.
      myComparer = comparer = comparer ?? Comparer<TItem>.Default;
      
      var isFirst = true;
      var itemPrev = default(TItem);

      foreach (var item in collection)
      {
        if (!isFirst)
        {
          // Only a strict descent fails: for 1, 2, 2, 3 every comparison is at most zero, while 3
          // followed by 1 gives a positive result and throws.
          if (comparer.Compare(itemPrev, item) > 0)
          {
            const string message = "The items in the initial collection of a sorted hash set must already be sorted.";
            throw new ArgumentException(message, "collection");
          }
        }
        else
          isFirst = false;
        
        itemPrev = item;
      }

      myHashSet = new JetHashSet<TItem>(collection, equator);
      // After the loop itemPrev holds the last item, or default(TItem) for an empty collection,
      // which Add never compares against because it checks Count first.
      myLastItem = itemPrev;
    }

    public JetHashSetSorted (
      [NotNull] IEnumerable<TItem> enumerable, 
      IEqualityComparer<TItem> equator = null, 
      IComparer<TItem> comparer = null)
    {
      myComparer = comparer = comparer ?? Comparer<TItem>.Default;
      var isFirst = true;
      var itemPrev = default(TItem);

      // Where is lazy, so this check runs only as the inner set enumerates the sequence;
      // myLastItem reads itemPrev afterwards and holds the last item only if that enumeration has
      // already happened.
      enumerable = enumerable.Where(item =>
      {
        if (!isFirst)
        {
          if (comparer.Compare(itemPrev, item) > 0)
          {
            const string message = "The items in the initial collection of a sorted hash set must already be sorted.";
            throw new ArgumentException(message, "enumerable");
          }
        }
        else
          isFirst = false;
        
        itemPrev = item;
        return true;
      });

      myHashSet = new JetHashSet<TItem>(enumerable, equator);
      myLastItem = itemPrev;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return myHashSet.GetEnumerator();
    }

    public IEnumerator<TItem> GetEnumerator()
    {
      return myHashSet.GetEnumerator();
    }

    void ICollection<TItem>.Add(TItem item)
    {
      Add(item);
    }

    public bool Add(TItem item)
    {
      // The Count test keeps the first item from being compared with a default or stale
      // myLastItem.
      if (myHashSet.Count > 0 && myComparer.Compare(myLastItem, item) > 0)
      {
        const string message = "Cannot add this item because it is below than the previous item. Items can only grow in a sorted hashset.";
        throw new ArgumentException(message, "item");
      }
      var added = myHashSet.Add(item);
      // A rejected duplicate leaves myLastItem unchanged.
      if (added)
        myLastItem = item;
      return added;
    }

    public void Clear()
    {
      const string message = "A sorted hash set can only grow. Removing items breaks the sorting order.";
      throw new ReadOnlyException (message);
    }

    public bool Contains(TItem item)
    {
      return myHashSet.Contains(item);
    }

    public void CopyTo(TItem[] array, int arrayIndex)
    {
      myHashSet.CopyTo (array, arrayIndex);
    }

    public bool Remove(TItem item)
    {
      const string message = "A sorted hash set can only grow. Removing items breaks the sorting order.";
      throw new ReadOnlyException(message);
    }

    public int Count { get { return myHashSet.Count; } }
    public bool IsReadOnly { get { return false; } }
    
    private JetHashSet<TItem> myHashSet;
    private IComparer<TItem> myComparer;
    private TItem myLastItem;
  }
}
