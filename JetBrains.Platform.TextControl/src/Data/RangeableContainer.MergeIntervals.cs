using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.TextControl.Data
{
  public partial class RangeableContainer<TItem, TSet>
  {
    /// <summary>
    /// Joins the interval at <paramref name="index"/> to the interval before it when both hold the
    /// same items, so neighbouring intervals always differ. Returns the index of the interval that
    /// now covers the given one's text (one less after a join). An index out of the list, or the
    /// first interval, is left as it is.
    /// </summary>
    private int MergeElementsPossibly(int index)
    {
      if (index <= 0 || index >= myIntervals.Count)
        return index;

      Interval previous = myIntervals[index - 1];
      Interval current = myIntervals[index];
      if (!HoldSameItems(previous.RangeableSet, current.RangeableSet))
        return index;

      previous.Range = new TextRange(previous.Range.StartOffset, current.Range.EndOffset);
      myIntervals.RemoveAt(index);
      return index - 1;
    }

    private static bool HoldSameItems(TSet a, TSet b)
    {
      if (ReferenceEquals(a, b))
        return true;
      if (a.IsEmpty || b.IsEmpty)
        return a.IsEmpty && b.IsEmpty;
      var seen = new HashSet<TItem>();
      foreach (TItem item in a)
      {
        if (!b.Contains(item))
          return false;
        seen.Add(item);
      }
      foreach (TItem item in b)
      {
        if (!seen.Contains(item))
          return false;
      }
      return true;
    }
  }
}
