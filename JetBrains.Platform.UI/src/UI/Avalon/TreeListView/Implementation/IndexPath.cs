/*
 * A sequence of child indexes that locates a tree node and can be compared, hashed and sorted.
 * Equality compares the indexes one by one. The hash is computed once, at construction. Ordering
 * is lexicographic, with a shorter prefix sorting first.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Implementation
{
  public sealed class IndexPath : IEnumerable<int>, IComparable<IndexPath>
  {
    private readonly IList<int> myIndexes;
    private readonly int myHash;

    /// <summary>
    /// Keeps the given list as is, without copying it. The hash is taken from the list's contents
    /// at this moment.
    /// </summary>
    public IndexPath(IList<int> path)
    {
      myIndexes = path;
      myHash = GetHash();
    }

    /// <summary>
    /// Copies the sequence into a new list. With isReversed set to true, [3, 1, 0] is stored as [0,
    /// 1, 3].
    /// </summary>
    public IndexPath(IEnumerable<int> path, bool isReversed)
    {
      var indexes = path.ToList();
      if (isReversed) indexes.Reverse();
      myIndexes = indexes;
      myHash = GetHash();
    }

    /// <summary>
    /// Adds 31 times each later index to the first one. For example, [1, 2, 3] gives 1 + 62 + 93 =
    /// 156. An empty path hashes to 0.
    /// </summary>
    private int GetHash()
    {
      if (myIndexes.IsEmpty()) return 0;
      var hash = myIndexes[0];
      for (var i = 1; i < myIndexes.Count(); i++) {
        hash += 31*myIndexes[i];
      }

      return hash;
    }

    public bool Equals(IndexPath other)
    {
      if (ReferenceEquals(null, other)) return false;
      if (ReferenceEquals(this, other)) return true;
      if (myIndexes.Count != other.myIndexes.Count) return false;

      return myIndexes.EqualEnumerables(other.myIndexes);
    }


    /// <summary>
    /// Compares index by index until one path runs out, and then the shorter path is smaller. For
    /// example, [1, 2] precedes [1, 2, 0], and [1, 3] follows [1, 2, 5] because 3 &gt; 2.
    /// </summary>
    public int CompareTo(IndexPath other)
    {
      for (var index = 0; ; index++) {
        if (index == other.Count || index == Count)
          return Count.CompareTo(other.Count);

        if (this[index].CompareTo(other[index]) != 0)
          return this[index].CompareTo(other[index]);
      }
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj)) return false;
      if (ReferenceEquals(this, obj)) return true;
      if (obj.GetType() != typeof (IndexPath)) return false;
      return Equals((IndexPath) obj);
    }

    public IEnumerator<int> GetEnumerator()
    {
      return myIndexes.GetEnumerator();
    }

    public override int GetHashCode()
    {
      return myHash;
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public static bool operator ==(IndexPath left, IndexPath right)
    {
      return Equals(left, right);
    }

    public static bool operator !=(IndexPath left, IndexPath right)
    {
      return !Equals(left, right);
    }

    public int this[int index]
    {
      get { return myIndexes[index]; }
      // The setter exists only to throw, so the path can't be changed through the indexer.
      set { throw new NotSupportedException("Modification is not supported"); }
    }

    public int Count
    {
      get
      {
        return myIndexes.Count;
      }
    }
  }
}
