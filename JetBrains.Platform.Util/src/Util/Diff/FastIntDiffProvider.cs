using System.Collections.Generic;

namespace JetBrains.Util.Diff
{
  /// <summary>
  /// Differences between sequences of ints (ids of stack frames, of words), compared by value.
  /// </summary>
  public class FastIntDiffProvider
  {
    public IList<DiffFragment> Calc(int[] oldItems, int[] newItems)
    {
      return Diff.Calc(oldItems.Length, newItems.Length, (oldIndex, newIndex) => oldItems[oldIndex] == newItems[newIndex]);
    }
  }
}
