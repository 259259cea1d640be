/*
 * Exposes a set of uints as ICollection<uint> by forwarding every call to a PackedIntSetInternal,
 * whose keys are the members. Add stores null under the item through the indexer, Contains and
 * Remove go to the key lookups, and enumeration walks the inner map's keys.
 */
using System.Collections;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public class PackedIntSet : ICollection<uint>
  {
    public const double DEFAULT_MAX_LOAD_FACTOR = 0.7;
    public const int DEFAULT_INITIAL_SLOT_COUNT = 4;

    private readonly PackedIntSetInternal myImpl;

    public PackedIntSet(int keyBits)
    {
      myImpl = new PackedIntSetInternal(keyBits);
    }

    public PackedIntSet(int keyBits, int intialSlotCount, double maxLoadFactor)
    {
      myImpl = new PackedIntSetInternal(keyBits, intialSlotCount, maxLoadFactor);
    }

    public double MaxLoadFactor
    {
      get { return myImpl.MaxLoadFactor; }
    }

    #region ICollection<uint> Members

    public void Add(uint item)
    {
      // Only the key matters; the stored value is always null.
      myImpl[item] = null;
    }

    public void Clear()
    {
      myImpl.Clear();
    }

    public bool Contains(uint item)
    {
      return myImpl.ContainsKey(item);
    }

    public void CopyTo(uint[] array, int arrayIndex)
    {
      // The cast picks the generic enumerator, so items come out typed as uint.
      CopyTo((IEnumerable<uint>) this, array, arrayIndex);
    }

    private static void CopyTo<T>(IEnumerable<T> collection, T[] array, int index)
    {
      foreach (var item in collection)
        array[index++] = item;
    }

    public bool Remove(uint item)
    {
      return myImpl.Remove(item);
    }

    public int Count
    {
      get { return myImpl.Count; }
    }

    public int SlotCount
    {
      get { return myImpl.SlotCount; }
    }

    public bool IsReadOnly
    {
      get { return false; }
    }

    #endregion

    #region IEnumerable<uint> Members

    /// <summary>
    /// Items come out in the order of the inner map's Keys collection.
    /// </summary>
    public IEnumerator<uint> GetEnumerator()
    {
      return myImpl.Keys.GetEnumerator();
    }

    #endregion

    #region IEnumerable Members

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    #endregion

    public void Compact()
    {
      myImpl.Compact();
    }
  }
}
