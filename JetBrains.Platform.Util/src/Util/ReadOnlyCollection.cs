/*
 * Presents an existing ICollection as read-only. Queries and enumeration forward to the wrapped
 * collection, so later changes to it stay visible. The mutating members are implemented explicitly
 * and always throw CollectionReadOnlyException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util {
  public class ReadOnlyCollection<T> : ICollection<T> {
    private readonly ICollection<T> myCollection;

    /// <summary>
    /// A null collection is rejected here so that every forwarding member can rely on the field.
    /// </summary>
    public ReadOnlyCollection(ICollection<T> collection) {
      if (collection == null) {
        throw new ArgumentNullException("collection");
      }
      myCollection = collection;
    }

    public bool Contains(T item) {
      return myCollection.Contains(item);
    }

    public void CopyTo(T[] array, int arrayIndex) {
      myCollection.CopyTo(array, arrayIndex);
    }

    public int Count {
      get { return myCollection.Count; }
    }

    public IEnumerator<T> GetEnumerator() {
      return myCollection.GetEnumerator();
    }

    IEnumerator IEnumerable.GetEnumerator() {
      return ((IEnumerable)myCollection).GetEnumerator();
    }

    void ICollection<T>.Add(T item) {
      throw new CollectionReadOnlyException();
    }

    void ICollection<T>.Clear() {
      throw new CollectionReadOnlyException();
    }

    bool ICollection<T>.Remove(T item) {
      throw new CollectionReadOnlyException();
    }

    /// <summary>
    /// Reported as true whether or not the wrapped collection is itself writable.
    /// </summary>
    bool ICollection<T>.IsReadOnly {
      get { return true; }
    }
  }
}
