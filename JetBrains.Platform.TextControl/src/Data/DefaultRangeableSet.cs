/*
 * Holds a distinct collection of rangeables for one interval of a container, and can be created
 * only through the static Factory. The factory creates empty sets, creates copies built from a
 * clone of another set's collection, and compares two sets for equal contents regardless of order.
 * AddAllValidTo passes on only the items whose IsValid is true.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.DataStructures;

namespace JetBrains.TextControl.Data
{
  public class DefaultRangeableSet<T>: IRangeableSet<T>
    where T: class, IRangeable
  {
    /// <summary>
    /// The only way to obtain instances, since both constructors are private.
    /// </summary>
    public static readonly IRangableSetFactory<T, DefaultRangeableSet<T>> Factory = new DefaultFactory();

    private DefaultRangeableSet()
    {
    }

    private DefaultRangeableSet(DefaultRangeableSet<T> other)
    {
      mySet = other.mySet.Clone();
    }

    private HybridDistinctCollection<T> mySet = new HybridDistinctCollection<T>();

    public void Add(T rangeable)
    {
      mySet.Add(rangeable);
    }

    public void Remove(T rangeable)
    {
      mySet.Remove(rangeable);
    }

    [NotNull]
    IEnumerator IEnumerable.GetEnumerator()
    {
      return mySet.GetEnumerator();
    }

    [NotNull]
    public IEnumerator<T> GetEnumerator()
    {
      return mySet.GetEnumerator();
    }

    public bool Contains(T rangeable)
    {
      return mySet.Contains(rangeable);
    }

    public bool IsEmpty
    {
      get { return mySet.IsEmpty; }
    }

    /// <summary>
    /// Copies into target only the items whose IsValid is true, so callers that gather items from
    /// several intervals skip invalid ones; the early return avoids starting an enumerator on an
    /// empty set.
    /// </summary>
    public void AddAllValidTo([NotNull] ICollection<T> target)
    {
      if (mySet.IsEmpty)
        return;
      foreach (T elem in mySet)
      {
        if (elem.IsValid)
          target.Add(elem);
      }
    }

    public override string ToString()
    {
      // Debugging text, for example "Empty" or "3 items".
      return IsEmpty ? "Empty" : mySet.Count + " items";
    }

    private class DefaultFactory: IRangableSetFactory<T, DefaultRangeableSet<T>>
    {
      [NotNull]
      public DefaultRangeableSet<T> CreateEmpty()
      {
        return new DefaultRangeableSet<T>();
      }

      [NotNull]
      public DefaultRangeableSet<T> CreateCopy([NotNull] DefaultRangeableSet<T> set)
      {
        return new DefaultRangeableSet<T>(set);
      }

      public bool Compare([NotNull] DefaultRangeableSet<T> s1, [NotNull] DefaultRangeableSet<T> s2)
      {
        HybridDistinctCollection<T> collection1 = s1.mySet;
        HybridDistinctCollection<T> collection2 = s2.mySet;
        
        // Unequal counts settle the answer without hashing, and two empty sets are equal;
        // otherwise the first set is loaded into a HashSet and compared with SetEquals, so {a, b}
        // and {b, a} compare equal.
        int count = collection1.Count;
        if (count != collection2.Count)
          return false;
        if (count == 0)
          return true;
        return new HashSet<T>(collection1).SetEquals(collection2);
      }
    }
  }
}
