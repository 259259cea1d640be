using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static partial class SortUtil
  {
    /// <summary>
    /// Moves each remaining item whose anchor is already placed next to it: before the anchor for
    /// BEFORE, after it for AFTER. False when no item could be placed.
    /// </summary>
    private static bool InsertItems<TItemInfo, TItem>([NotNull] List<TItemInfo> remainingItems,
      [NotNull] List<TItemInfo> targetList, [NotNull] Func<TItemInfo, TItem> itemFunc,
      [NotNull] Func<TItemInfo, TItem> anchorFunc, [NotNull] Func<TItemInfo, BeforeOrAfter> beforeFunc)
    {
      bool insertedSomething = false;
      for (int itemIndex = 0; itemIndex < remainingItems.Count;)
      {
        TItemInfo item = remainingItems[itemIndex];
        TItem anchor = anchorFunc(item);
        int anchorIndex = targetList.FindIndex(placed => Equals(itemFunc(placed), anchor));
        if (anchorIndex < 0)
        {
          ++itemIndex;
          continue;
        }
        targetList.Insert(beforeFunc(item) == BeforeOrAfter.BEFORE ? anchorIndex : anchorIndex + 1, item);
        remainingItems.RemoveAt(itemIndex);
        insertedSomething = true;
      }
      return insertedSomething;
    }
  }
}
