/*
 * A read-only view that presents several collections as one, in the order they were given. Reads
 * go through to the live collections each time, and items that appear in more than one collection
 * are kept rather than removed. Add, Clear and Remove throw InvalidOperationException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace JetBrains.Util.DataStructures
{
  public class MergedCollection<T> : ICollection<T>
  {
    private readonly List<ICollection<T>> myCollections;

    public MergedCollection(IEnumerable<ICollection<T>> collections)
    {
      // Only the list of collection references is copied, so later changes inside those
      // collections still show through the view.
      myCollections = new List<ICollection<T>>(collections);
    }

    public MergedCollection(ICollection<T> collection1, ICollection<T> collection2)
    {
      if (collection1 == null)
        throw new ArgumentNullException("collection1");
      if (collection2 == null)
        throw new ArgumentNullException("collection2");
      myCollections = new List<ICollection<T>> {collection1, collection2};
    }

    public void Add(T item)
    {
      throw new InvalidOperationException("Collection is read-only");
    }

    public void Clear()
    {
      throw new InvalidOperationException("Collection is read-only");
    }

    public bool Remove(T item)
    {
      throw new InvalidOperationException("Collection is read-only");
    }

    public bool Contains(T item)
    {
      return myCollections.Any(collection => collection.Contains(item));
    }

    public void CopyTo(T[] array, int arrayIndex)
    {
      int newArrayIndex = arrayIndex;
      foreach(var collection in myCollections) {
        collection.CopyTo(array, newArrayIndex);
        // Each collection is written right after the previous one, and its Count is used to move
        // the offset forward.
        newArrayIndex += collection.Count;
      }
    }

    public int Count
    {
      // Summed again on every call, not cached.
      get { return myCollections.Aggregate(0, (x, collection) => x + collection.Count); }
    }

    public bool IsReadOnly
    {
      get { return true; }
    }

    public IEnumerator<T> GetEnumerator()
    {
      return myCollections.SelectMany(collection => collection).GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }
  }
}
