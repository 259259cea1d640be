/*
 * Wraps a list so that two wrappers are equal when they hold equal items in the same order, with a
 * matching content-based hash code. Every list member is an explicit interface implementation that
 * forwards to the wrapped storage. Changes made through the wrapper or the original list are
 * therefore seen by both. Equality and the hash follow the current contents, so they can change
 * after the wrapper is stored in a hash-based collection.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public class EquatableList<TItem> : IEquatableList<TItem>
  {
    [NotNull]
    private readonly IList<TItem> myStorage;

    public EquatableList([NotNull] IList<TItem> storage)
    {
      if (storage == null) throw new ArgumentNullException("storage");
      myStorage = storage;
    }

    #region IList Members

    IEnumerator<TItem> IEnumerable<TItem>.GetEnumerator()
    {
      return myStorage.GetEnumerator();
    }

    void ICollection<TItem>.Add(TItem item)
    {
      myStorage.Add(item);
    }

    void ICollection<TItem>.Clear()
    {
      myStorage.Clear();
    }

    bool ICollection<TItem>.Contains(TItem item)
    {
      return myStorage.Contains(item);
    }

    void ICollection<TItem>.CopyTo(TItem[] array, int arrayIndex)
    {
      myStorage.CopyTo(array, arrayIndex);
    }

    bool ICollection<TItem>.Remove(TItem item)
    {
      return myStorage.Remove(item);
    }

    int ICollection<TItem>.Count
    {
      get { return myStorage.Count; }
    }

    bool ICollection<TItem>.IsReadOnly
    {
      get { return myStorage.IsReadOnly; }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return ((IEnumerable)myStorage).GetEnumerator();
    }

    int IList<TItem>.IndexOf(TItem item)
    {
      return myStorage.IndexOf(item);
    }

    void IList<TItem>.Insert(int index, TItem item)
    {
      myStorage.Insert(index, item);
    }

    void IList<TItem>.RemoveAt(int index)
    {
      myStorage.RemoveAt(index);
    }

    TItem IList<TItem>.this[int index]
    {
      get { return myStorage[index]; }
      set { myStorage[index] = value; }
    }

    #endregion

    public bool Equals(EquatableList<TItem> other)
    {
      if (ReferenceEquals(null, other))
        return false;
      if (ReferenceEquals(this, other))
        return true;
      // Compares elements pairwise in order with the default equality comparer, so lists of
      // different length or order are unequal.
      return Enumerable.SequenceEqual(other.myStorage, myStorage);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      if (ReferenceEquals(this, obj))
        return true;
      // Requires an exact type match: a subclass instance, or any other list with the same items,
      // is never equal.
      if (obj.GetType() != typeof (EquatableList<TItem>))
        return false;
      return Equals((EquatableList<TItem>) obj);
    }

    /// <summary>
    /// Order-sensitive: each item's hash is XORed in and the total is multiplied by 397. For
    /// example, [1,2] gives 399*397 while [2,1] gives 795*397. Null items add 0 but still trigger
    /// the multiply, and an empty list hashes to 0.
    /// </summary>
    public override int GetHashCode()
    {
      unchecked
      {
        var hashCode = 0;
        foreach (var item in myStorage)
        {
          hashCode ^= item == null ? 0 : item.GetHashCode();
          //we multiply hash by 397 - a big enough prime number
          hashCode *= 397;
        }

        return hashCode;
      }
    }

    public static bool operator ==(EquatableList<TItem> left, EquatableList<TItem> right)
    {
      // Static object.Equals handles null and same-reference cases, then dispatches to the
      // overridden Equals(object).
      return Equals(left, right);
    }

    public static bool operator !=(EquatableList<TItem> left, EquatableList<TItem> right)
    {
      return !Equals(left, right);
    }
  }
}
