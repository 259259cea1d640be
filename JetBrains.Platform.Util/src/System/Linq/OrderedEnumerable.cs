/*
 * Sorts a source by one or more keys. Each level holds the shared source, one key selector with
 * its comparer and direction, and a link to the previous level, and requesting a further ordering
 * stacks a new level on top. All the work happens at enumeration: the source is copied, the levels
 * are collected from first to last, and positions are sorted with each level's comparison in turn.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace System.Linq
{
  internal abstract class OrderedEnumerable<TSource> : IOrderedEnumerable<TSource>
  {
    [NotNull]
    private readonly IEnumerable<TSource> mySource;

    [CanBeNull]
    private readonly OrderedEnumerable<TSource> myParent;

    protected OrderedEnumerable([NotNull] IEnumerable<TSource> source, [CanBeNull] OrderedEnumerable<TSource> parent)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      mySource = source;
      myParent = parent;
    }

    [NotNull]
    IOrderedEnumerable<TSource> IOrderedEnumerable<TSource>.CreateOrderedEnumerable<TKey>([NotNull] Func<TSource, TKey> keySelector, [CanBeNull] IComparer<TKey> comparer, bool descending)
    {
      // The new level shares this source and points back to this level, so earlier keys keep
      // priority.
      return new OrderedEnumerable<TSource, TKey>(mySource, keySelector, comparer, descending, this);
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public IEnumerator<TSource> GetEnumerator()
    {
      // The source is read when enumeration starts, and each enumeration sorts afresh.
      List<TSource> list = mySource.ToList();
      int[] map = new int[list.Count];
      for (int i = 0; i < list.Count; i++)
        map[i] = i;
      List<OrderedEnumerable<TSource>> chain = new List<OrderedEnumerable<TSource>>();
      OrderedEnumerable<TSource> current = this;
      while (current != null)
      {
        // Inserting at the front puts the first key at index 0, so later levels only break its
        // ties.
        chain.Insert(0, current);
        current = current.myParent;
      }
      
      // Indices are sorted rather than items, and ties fall back to x - y, the original positions,
      // which keeps the result stable. For example, keys [2, 1, 2] give the order [1, 0, 2].
      Array.Sort(map, (x, y) =>
      {
        foreach (OrderedEnumerable<TSource> sorter in chain)
        {
          int cmp = sorter.Compare(list[x], list[y]);
          if (cmp != 0)
            return cmp;
        }
        return x - y;
      });

      for (int i = 0; i < map.Length; i++)
        yield return list[map[i]];
    }

    protected internal abstract int Compare(TSource item1, TSource item2);
  }

  internal class OrderedEnumerable<TSource, TKey> : OrderedEnumerable<TSource>
  {
    [NotNull]
    private readonly Func<TSource, TKey> myKeySelector;

    [NotNull]
    private readonly IComparer<TKey> myComparer;

    private readonly bool myDescending;

    public OrderedEnumerable([NotNull] IEnumerable<TSource> source, [NotNull] Func<TSource, TKey> keySelector, [CanBeNull] IComparer<TKey> comparer, bool descending)
      : this(source, keySelector, comparer, descending, null)
    {
    }

    public OrderedEnumerable([NotNull] IEnumerable<TSource> source, [NotNull] Func<TSource, TKey> keySelector, [CanBeNull] IComparer<TKey> comparer, bool descending, [CanBeNull] OrderedEnumerable<TSource> parent)
      : base(source, parent)
    {
      if (source == null)
        throw new ArgumentNullException("source");
      if (keySelector == null)
        throw new ArgumentNullException("keySelector"); 
      myKeySelector = keySelector;
      myComparer = comparer ?? Comparer<TKey>.Default;
      myDescending = descending;
    }

    protected internal override int Compare(TSource item1, TSource item2)
    {
      int res = myComparer.Compare(myKeySelector(item1), myKeySelector(item2));
      // Negating the result handles descending order without touching the tie-break, so equal
      // items still keep their source order.
      return myDescending ? -res : res;
    }
  }
}
