/*
 * Orders values by comparing their ToString results with string.CompareTo, placing null before any
 * non-null value. A private constructor leaves INSTANCE as the shared comparer.
 */
using System;
using System.Collections.Generic;

namespace JetBrains.Util.DataStructures
{
  public sealed class ToStringComparer<T> : IComparer<T>
  {
    private ToStringComparer() {}

    public int Compare(T x, T y)
    {
      if (x == null)
      {
        if (y != null)
          return -1;
        return 0;
      }
      if (y == null)
        return 1;
      return x.ToString().CompareTo(y.ToString());
    }

    public static readonly ToStringComparer<T> INSTANCE = new ToStringComparer<T>();
  }
}
