/*
 * Performs binary searches over a sorted range of an IList in three ways: by a key taken from each
 * item, by comparing whole items, or by a Locator delegate that compares one item against a fixed
 * target. A miss returns the bitwise complement of the position where the sought value would keep
 * the range sorted. The keyed helpers GetOrCreateValue, TryGetValue and RemoveValue each run the
 * key search over the whole list and then act on the hit or on the miss position. The list must
 * already be sorted under the same key and comparer, because the search only ever examines O(log
 * n) items.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.Util
{
  public static class BinarySearchUtil
  {
    /// <summary>
    /// The range is index..index+length-1, with 0 &lt;= index &lt;= Count and index+length &lt;=
    /// Count. For example, searching keys [10,20,30,40] for 25: cur=1 gives 20&lt;25, so start=2;
    /// cur=2 gives 30&gt;25, so end=1; the loop ends and the result carries ~2, which is -3.
    /// </summary>
    public static BinarySearchResult<TItem> BinarySearch<TKey, TItem>(
      [NotNull] this IList<TItem> list, 
      TKey keyLookFor,
      [NotNull] Func<TItem, TKey> FGetKeyOfItem, 
      IComparer<TKey> keycomparer = null,
      int index = 0, int length = -1)
    {
      if (list == null)
        throw new ArgumentNullException("list");
      if (FGetKeyOfItem == null)
        throw new ArgumentNullException("FGetKeyOfItem");
      int numIndexes = list.Count;
      if (index < 0)
        throw new ArgumentOutOfRangeException("index", index, "The starting index must be nonnegative.");
      if (index > numIndexes)
        throw new ArgumentOutOfRangeException("index", index, "The starting index must not fall beyond the end of the list.");
      if (length == -1)
      {
        // A length of -1 is allowed only together with index 0, so a nonzero start always needs an
        // explicit length.
        if (index != 0)
          throw new ArgumentOutOfRangeException("length", length, "A length equal to -1 means the whole list should be taken. The only valid starting index in this case is zero.");
        length = numIndexes;
      }
      else
      {
        if (length < 0)
          throw new ArgumentOutOfRangeException("length", length, "The range length must be nonnegative, or -1 for the whole list.");
        if (index + length > numIndexes)
          throw new ArgumentOutOfRangeException("length", length, "The range must not fall outside the list.");
      }

      keycomparer = keycomparer ?? Comparer<TKey>.Default;
      int start = index;
      int end = index + length - 1;
      // Every key before start is below the target and every key after end is above it. A length
      // of 0 skips the loop and returns ~index. With duplicate keys, the hit is whichever equal
      // item is probed first, not necessarily the first one.
      while (start <= end)
      {
        int cur = (start + end) / 2;
        var key = FGetKeyOfItem(list[cur]);
        int comparisonResult = keycomparer.Compare(key, keyLookFor);
        if (comparisonResult == 0)
          return new BinarySearchResult<TItem>(list, list[cur], cur);

        if (comparisonResult < 0)
          start = cur + 1;
        else
          end = cur - 1;
      }
      // On a miss, start is the insertion point, and the complement makes it negative so that it
      // cannot be mistaken for a hit index; ~(-3) recovers 2.
      return new BinarySearchResult<TItem>(list, default(TItem), ~start);
    }

    /// <summary>
    /// Works like the keyed overload, but compares the stored items directly with the default
    /// comparer of TItem unless one is supplied.
    /// </summary>
    public static BinarySearchResult<TItem> BinarySearch<TItem>(
      [NotNull] this IList<TItem> list, 
      TItem itemLookFor, IComparer<TItem> keycomparer = null,
      int index = 0, int length = -1)
    {
      if (list == null)
        throw new ArgumentNullException("list");
      int numIndexes = list.Count;
      if (index < 0)
        throw new ArgumentOutOfRangeException("index", index, "The starting index must be nonnegative.");
      if (index > numIndexes)
        throw new ArgumentOutOfRangeException("index", index, "The starting index must not fall beyond the end of the list.");
      if (length == -1)
      {
        if (index != 0)
          throw new ArgumentOutOfRangeException("length", length, "A length equal to -1 means the whole list should be taken. The only valid starting index in this case is zero.");
        length = numIndexes;
      }
      else
      {
        if (length < 0)
          throw new ArgumentOutOfRangeException("length", length, "The range length must be nonnegative, or -1 for the whole list.");
        if (index + length > numIndexes)
          throw new ArgumentOutOfRangeException("length", length, "The range must not fall outside the list.");
      }

      keycomparer = keycomparer ?? Comparer<TItem>.Default;
      int start = index;
      int end = index + length - 1;
      while (start <= end)
      {
        int cur = (start + end) / 2;
        var item = (TItem)list[cur];
        int comparisonResult = keycomparer.Compare(item, itemLookFor);
        if (comparisonResult == 0)
          return new BinarySearchResult<TItem>(list, list[cur], cur);

        if (comparisonResult < 0)
          start = cur + 1;
        else
          end = cur - 1;
      }
      return new BinarySearchResult<TItem>(list, default(TItem), ~start);
    }

    public static TValue GetOrCreateValue<TKey, TValue>(
      [NotNull] IList<TValue> list,
      [NotNull] TKey key,
      [NotNull] Func<TValue, TKey> FGetKeyOfItem,
      [NotNull] Func<TValue> FCreateIfMissing)
    {
      if (FGetKeyOfItem == null)
        throw new ArgumentNullException("FGetKeyOfItem");
      if (FCreateIfMissing == null)
        throw new ArgumentNullException("FCreateIfMissing");

      // The search covers the whole list with the default key comparer, so the list must be sorted
      // by that ordering. On a miss, the result holds the complemented insertion point that
      // InsertAt is given to work from.
      var binarySearchResult = list.BinarySearch(key, FGetKeyOfItem);
      if (binarySearchResult.IsHit)
        return binarySearchResult.HitItem;

      var item = FCreateIfMissing();
      binarySearchResult.InsertAt(item);
      return item;
    }

    [CanBeNull]
    public static TValue TryGetValue<TKey, TValue>(
      [NotNull] IList<TValue> list,
      [NotNull] TKey key,
      [NotNull] Func<TValue, TKey> FGetKeyOfItem)
    {
      if (list == null)
        throw new ArgumentNullException("list");
      if (FGetKeyOfItem == null)
        throw new ArgumentNullException("FGetKeyOfItem");

      var binarySearchResult = list.BinarySearch(key, FGetKeyOfItem);
      // A miss and a stored default value both return default(TValue), so the caller cannot tell
      // them apart.
      return binarySearchResult.IsHit ? binarySearchResult.HitItem : default(TValue);
    }

    public static bool RemoveValue<TKey, TValue>(
      [NotNull] IList<TValue> list,
      [NotNull] TKey key,
      [NotNull] Func<TValue, TKey> FGetKeyOfItem)
    {
      if (list == null)
        throw new ArgumentNullException("list");
      if (FGetKeyOfItem == null)
        throw new ArgumentNullException("FGetKeyOfItem");

      var binarySearchResult = list.BinarySearch(key, FGetKeyOfItem);
      if (!binarySearchResult.IsHit)
        return false;

      // Only the one matching item that the search found is removed, even when other items share
      // the key.
      list.RemoveAt(binarySearchResult.HitIndex);
      return true;
    }

    public static BinarySearchResult<TItem> BinarySearchEx<TItem>(
      [NotNull] this IList<TItem> thіs, TItem item)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");

      // Resolves to the item overload, so the default comparer of TItem and the whole list are
      // used.
      return thіs.BinarySearch(item);
    }

    public static BinarySearchResult<T> BinarySearchEx<T>(
      [NotNull] this IList<T> list, Locator<T> locator)
    {
      return new BinarySearchResult<T>(list, default(T), list.BinarySearch(0, list.Count, locator));
    }

    /// <summary>
    /// The locator returns a negative number when the item lies before the target, so the search
    /// moves right, and a positive number when it lies after. Index and length are used as given.
    /// </summary>
    public static int BinarySearch<T>(
      [NotNull] this IList<T> list, int index, int length, [NotNull] Locator<T> locator)
    {
      if (list == null)
        throw new ArgumentNullException("list");
      if (locator == null)
        throw new ArgumentNullException("locator");

      int start = index;
      int end = index + length - 1;
      while (start <= end)
      {
        int cur = (start + end) / 2;
        int cmp = locator(list[cur]);
        if (cmp == 0)
          return cur;
        if (cmp < 0)
          start = cur + 1;
        else
          end = cur - 1;
      }
      return ~start;
    }

    public static int BinarySearch<T>(
      [NotNull] this IList<T> list, Locator<T> locator)
    {
      return list.BinarySearch(0, list.Count, locator);
    }
  }
}
