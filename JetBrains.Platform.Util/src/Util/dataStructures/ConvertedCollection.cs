/*
 * Presents a collection of T1 as a read-only collection of T2 by running each element through the
 * converter as it is enumerated. Count comes straight from the source, while Contains and CopyTo
 * enumerate and convert elements.
 */
using System;
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures {
  public class ConvertedCollection<T1, T2> : ConvertedEnumerable<T1, T2>, ICollection<T2> {
    readonly ICollection<T1> myOriginal;

    public ConvertedCollection(ICollection<T1> original, Converter<T1, T2> converter) : base(original, converter) {
      myOriginal = original;
    }

    #region ICollection implementation

    public void Add(T2 item) {
      throw new CollectionReadOnlyException();
    }

    public void Clear() {
      throw new CollectionReadOnlyException();
    }

    public bool Remove(T2 item) {
      throw new CollectionReadOnlyException();
    }

    public bool Contains(T2 item) {
      foreach (T2 current in this) {
        // This resolves to static object.Equals, so two nulls match; each call converts elements
        // again until a match is found.
        if (Equals(current, item)) {
          return true;
        }
      }
      return false;
    }

    public void CopyTo(T2[] array, int arrayIndex) {
      CopyTo(this, array, arrayIndex);
    }

    /// <summary>
    /// There is no bounds check up front: an array too short for the items throws
    /// IndexOutOfRangeException partway through, after the earlier slots have already been written.
    /// </summary>
    static void CopyTo<T>(IEnumerable<T> collection, T[] array, int index) {
      foreach (T item in collection) {
        array[index++] = item;
      }
    }

    public int Count {
      get { return myOriginal.Count; }
    }

    public bool IsReadOnly {
      get { return true; }
    }

    #endregion
  }
}
