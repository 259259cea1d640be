/*
 * Adapts a Comparison<T> delegate to IListSorter<T>: Sort reorders the caller's list in place with
 * that comparison, which is unstable for equal items, and then returns the sorted contents as a
 * new array.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
namespace JetBrains.Util.Collections
{
  [Obsolete("No usages in ReSharper")]
  public class ComparisonListSorter<T> : IListSorter<T>
  {
    [NotNull]
    private readonly Comparison<T> myComparison;

    public ComparisonListSorter([NotNull] Comparison<T> comparison)
    {
      if (comparison == null)
        throw new ArgumentNullException("comparison");
      myComparison = comparison;
    }

    public T[] Sort(List<T> list)
    {
      list.Sort(myComparison);
      return list.ToArray();
    }
  }
}
