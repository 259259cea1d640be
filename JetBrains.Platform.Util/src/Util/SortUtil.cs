/*
 * Sorting helpers that leave their input unchanged: file paths are ordered by name ignoring case,
 * and strings by invariant culture. Items can be put in topological order in two ways, either by
 * repeated full scans with a pairwise comparer (TopoSort) or by a depth-first walk over a
 * dependency function (SparseTopoSorter). SortByAnchors orders items placed before or after other
 * items: anchorless items go first, the rest are inserted until none remain, and a step that
 * inserts nothing forces one item in. Cycles raise CycleInTopoSortException, and unknown anchors
 * raise MissingAnchorException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  //Sort related util functions
  // all the sort methods are NOT thread safe unless specified otherwise
  public static partial class SortUtil
  {
    //converts the internal ICollection (of FileSystemPath's) to the more-strongly typed ICollection<FileSystemPath> and sorts it
    public static ICollection<FileSystemPath> SortFilePaths(ICollection filePaths)
    {
      // Cast throws InvalidCastException at the first element that isn't a FileSystemPath;
      // List.Sort is unstable, so paths with equal names may swap places.
      var eqts = filePaths.Cast<FileSystemPath>().ToList();
      eqts.Sort(FileSystemPathComparer.Instance);
      return eqts;
    }

    public static IEnumerable<FileSystemPath> SortFilePaths(IEnumerable<FileSystemPath> filePaths)
    {
      // OrderBy is deferred and stable: nothing is compared until enumeration, and equal names
      // keep their input order.
      return filePaths.OrderBy(f => f, FileSystemPathComparer.Instance);
    }

    public static ICollection<FileSystemPath> SortFilePaths(ICollection<FileSystemPath> filePaths)
    {
      var eqts = new List<FileSystemPath>(filePaths);
      eqts.Sort(FileSystemPathComparer.Instance);
      return eqts;
    }

    // strongly typed ICollection<string> sorting, with culture-invariant comparison
    public static ICollection<String> SortStrings(ICollection<string> strings)
    {
      List<string> list = new List<string>(strings);
      // Invariant-culture comparison is linguistic, not ordinal: it does not depend on the current
      // culture, but it is not a plain char-code order.
      list.Sort(StringComparer.InvariantCulture);
      return list;
    }

    // topologically sorts items, when "comparer" returns "-1" when first item is less than second, 
    // "0" when they are equal or uncomparable, "1" when first is greater than second
    [NotNull, MustUseReturnValue]
    public static List<T> TopoSort<T>([NotNull, InstantHandle] this IEnumerable<T> items, [NotNull, InstantHandle] Func<T, T, int?> comparer)
    {
      // Each pass picks every remaining item that compares greater than no remaining item, itself
      // included, so comparer(x, x) must be zero or null for x to be picked; each pass costs one
      // comparer call per pair.
      var itemSetToSort = new OrderedHashSet<T>(items);
      var finalList = new List<T>();

      while (itemSetToSort.Count > 0)
      {
        var itemsSortedOnThisStep = new OrderedHashSet<T>();
        foreach (var t1 in itemSetToSort)
        {
          // Example: a < b, b < c, a and c give null. Pass one picks only a, since b and c each
          // return 1 against some item; pass two picks b and pass three c, giving a, b, c.
          var comparerResult = itemSetToSort.Select(t2 => comparer(t1, t2));
          var thisItemIsGreater = comparerResult.All(compareResult => !compareResult.HasValue || !(compareResult > 0));
          if (thisItemIsGreater)
            itemsSortedOnThisStep.Add(t1);
        }
        // No item qualified: every remaining item is greater than some other, as when the
        // comparer's results form a cycle.
        if (itemsSortedOnThisStep.Count == 0)
          throw new CycleInTopoSortException();

        // Removal waits until the scan ends because the set is being enumerated during it.
        foreach (var t in itemsSortedOnThisStep)
        {
          itemSetToSort.Remove(t);
          finalList.Add(t);
        }
      }
      return finalList;
    }

    /// <summary>
    /// Topological sort function. Useful in case of large graphs with many edges since performance is linear in the number of 
    /// edges in the graph while TopoSort is squared.
    /// </summary>
    //  throws CycleInTopoSortException in case of cyclic graph topology  
    [NotNull, MustUseReturnValue]
    public static List<T> SparseTopoSort<T>(this IEnumerable<T> items, Func<T, IEnumerable<T>> dependencyProvider)
    {
      return new SparseTopoSorter<T>(items, dependencyProvider).Run();
    }

    public class CycleInTopoSortException : Exception
    {
    }

    [NotNull]
    public static IList<TItemInfo> SortByAnchors<TItemInfo, TItem>([NotNull] IList<TItemInfo> infos,
                                                                   [NotNull] Func<TItemInfo, TItem> itemFunc,
                                                                   [NotNull] Func<TItemInfo, TItem> anchorFunc,
                                                                   [NotNull] Func<TItemInfo, BeforeOrAfter> beforeFunc)
    {
      foreach (var info in infos)
      {
        var anchor = anchorFunc(info);
        // An anchor equal to default(TItem) means the item has no anchor and is not checked.
        if (!Equals(anchor, default(TItem)) && !infos.Select(itemFunc).Contains(anchor))
          throw new MissingAnchorException<TItemInfo>(info, String.Format("Item '{0}' anchor '{1}' is missing", itemFunc(info), anchor));
      }
      List<TItemInfo> result = new List<TItemInfo>();
      List<TItemInfo> remainingItems = infos.ToList();
      // Anchorless BEFORE items come first, then anchorless AFTER items, each group in input
      // order; anchored items stay in remainingItems.
      InsertNoAnchorItems(remainingItems, result, true, anchorFunc, beforeFunc);
      InsertNoAnchorItems(remainingItems, result, false, anchorFunc, beforeFunc);
      while (remainingItems.Count > 0)
      {
        // When a step places nothing, as with anchors pointing at each other, one item is forced
        // in so remainingItems always shrinks.
        bool insertedSomething = InsertItems(remainingItems, result, itemFunc, anchorFunc, beforeFunc);
        if (!insertedSomething)
        {
          TItemInfo cycleItem = remainingItems[0];
          // The forced item goes before the first anchorless AFTER item, or at the end if there is
          // none.
          int index = IndexBeforeAllLastItems(result, anchorFunc, beforeFunc);
          result.Insert(index, cycleItem);
          remainingItems.RemoveAt(0);
        }
      }
      return result;
    }

    // sort function should work with any kind of input - cyclic dependencies, no-anchor items, etc
    private static void InsertNoAnchorItems<TItemInfo, TItem>([NotNull] List<TItemInfo> remainingItems,
      [NotNull] List<TItemInfo> targetList, bool firstItems,
      [NotNull] Func<TItemInfo, TItem> anchorFunc, [NotNull] Func<TItemInfo, BeforeOrAfter> beforeFunc)
    {
      List<int> remainingItemsIndicesToRemove = new List<int>();
      for (int itemIndex = 0; itemIndex < remainingItems.Count; ++itemIndex)
      {
        TItemInfo item = remainingItems[itemIndex];
        TItem anchor = anchorFunc(item);
        if (Equals(anchor, default(TItem)))
        {
          BeforeOrAfter beforeOrAfter = beforeFunc(item);
          bool beforeOrAfterToCheck = firstItems;
          if (beforeOrAfter == (beforeOrAfterToCheck ? BeforeOrAfter.BEFORE : BeforeOrAfter.AFTER))
          {
            targetList.Add(item);
            remainingItemsIndicesToRemove.Add(itemIndex);
          }
        }
      }
      // Removing from the highest index down keeps the earlier indices valid: dropping 1 before 3
      // would shift the item at 3 to 2.
      for (int indexIndex = remainingItemsIndicesToRemove.Count - 1; indexIndex >= 0; --indexIndex)
        remainingItems.RemoveAt(remainingItemsIndicesToRemove[indexIndex]);
    }

    private static int IndexBeforeAllLastItems<TItemInfo, TItem>([NotNull] List<TItemInfo> targetList, [NotNull] Func<TItemInfo, TItem> anchorFunc, [NotNull] Func<TItemInfo, BeforeOrAfter> beforeFunc)
    {
      for (int itemIndex = 0; itemIndex < targetList.Count; ++itemIndex)
      {
        TItemInfo item = targetList[itemIndex];
        TItem anchor = anchorFunc(item);
        if (Equals(anchor, default(TItem)) && beforeFunc(item) == BeforeOrAfter.AFTER)
          return itemIndex;
      }
      return targetList.Count;
    }

    public sealed class FileSystemPathComparer : IComparer<FileSystemPath>, IEqualityComparer<FileSystemPath>
    {
      public static readonly FileSystemPathComparer Instance = new FileSystemPathComparer();

      #region IComparer<FileSystemPath> Members

      public int Compare(FileSystemPath x, FileSystemPath y)
      {
        // Only Name takes part, compared ordinally ignoring case, so "A.cs" and "a.cs" compare and
        // test equal.
        return StringComparer.OrdinalIgnoreCase.Compare(x.Name, y.Name);
      }

      #endregion

      #region IEqualityComparer<FileSystemPath> Members

      public bool Equals(FileSystemPath x, FileSystemPath y)
      {
        return Compare(x, y) == 0;
      }

      public int GetHashCode(FileSystemPath obj)
      {
        // Case-insensitive hash, matching Equals, so names differing only by case hash the same.
        return StringComparer.OrdinalIgnoreCase.GetHashCode(obj.Name);
      }

      #endregion
    }

    public class MissingAnchorException<TItemInfo> : Exception
    {
      public MissingAnchorException(TItemInfo itemInfo, [NotNull] string message)
        : base(message)
      {
        ItemInfo = itemInfo;
      }

      public TItemInfo ItemInfo { get; private set; }
    }

    private class SparseTopoSorter<T>
    {
      private readonly IEnumerable<T> myItems;
      private readonly Func<T, IEnumerable<T>> myDependencyProvider;
      /// <summary>
      /// Items on the current DFS path; meeting one of them again means a cycle.
      /// </summary>
      private readonly HashSet<T> myInProgressItems = new HashSet<T>();
      /// <summary>
      /// Finished items are skipped, so a shared dependency is emitted once.
      /// </summary>
      private readonly HashSet<T> myCompletedItems = new HashSet<T>();
      private readonly List<T> myTopoOrder = new List<T>();

      public SparseTopoSorter(IEnumerable<T> items, Func<T, IEnumerable<T>> dependencyProvider)
      {
        myItems = items;
        myDependencyProvider = dependencyProvider;
      }

      public List<T> Run()
      {
        // Dependencies the provider returns are included even when they are absent from items.
        foreach (var item in myItems)
          DfsVisit(item);

        myTopoOrder.Reverse();
        return myTopoOrder;
      }

      private void DfsVisit(T item)
      {
        if (myCompletedItems.Contains(item))
          return;
        if (myInProgressItems.Contains(item))
          throw new CycleInTopoSortException();

        myInProgressItems.Add(item);
        foreach (var dependencyItem in myDependencyProvider(item))
          DfsVisit(dependencyItem);
        // Post-order followed by Run's Reverse: with a depending on b and b on c, c is added
        // first, and the result is a, b, c, each item before its dependencies.
        myInProgressItems.Remove(item);
        myCompletedItems.Add(item);

        myTopoOrder.Add(item);
      }
    }
  }
}
