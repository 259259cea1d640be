/*
 * Wraps the result of a binary search over a sorted list and decodes its raw return value. A
 * non-negative value is the index of a match. A negative value is the bitwise complement of the
 * index of the first larger item, or of the count. The nearest-index properties decode that value,
 * the item properties index into Items with them, and InsertAt inserts at the decoded slot so a
 * sorted list stays sorted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using System.Collections;

namespace JetBrains.Util
{
  public struct BinarySearchResult<TItem>
  {
    public readonly IList<TItem> Items;
    public readonly TItem SearchTarget;

    /// <summary>
    /// Follows the List&lt;T&gt;.BinarySearch convention; the second constructor trusts the caller
    /// to pass a value of that form that matches Items.
    /// </summary>
    public readonly int RawResult;

    public BinarySearchResult([NotNull] List<TItem> items, TItem searchTarget)
    {
      if (items == null) throw new ArgumentNullException("items");
      Items = items;
      this.SearchTarget = searchTarget;
      // Items must already be sorted under the default comparer, or the result is not meaningful.
      this.RawResult = items.BinarySearch(searchTarget);        
    }
    public BinarySearchResult([NotNull] IList<TItem> items, TItem searchTarget, int rawresult)
    {
      if (items == null) throw new ArgumentNullException("items");
      Items = items;
      this.SearchTarget = searchTarget;
      this.RawResult = rawresult;
    }


    public bool IsHit
    {
      get { return RawResult >= 0; }
    }

    public int HitIndex
    {
      get
      {
        if (IsHit) return RawResult;
        var ex = new InvalidOperationException("BinarySearch found no matching items in the list.");
        throw ex;
      }
    }
    public TItem NearestItemNotAboveTarget
    {
      get { return Items[NearestIndexNotAboveTarget]; }
    }
    public TItem NearestItemNotBelowTarget
    {
      get { return Items[NearestIndexNotBelowTarget]; }
    }

    public TItem NearestItemNotAboveTargetOrFirst
    {
      get { return Items[NearestIndexNotAboveTargetOrFirst]; }
    }
    public TItem NearestItemNotBelowTargetOrLast
    {
      get { return Items[NearestIndexNotBelowTargetOrLast]; }
    }

    /// <summary>
    /// For items [10,20,30] and target 25, RawResult is ~2, so this returns 1 (item 20); for target
    /// 5 it is ~0, there is no lower item, and it throws.
    /// </summary>
    public int NearestIndexNotAboveTarget
    {
      get
      {
        if (RawResult >= 0) return RawResult;
        int rawCandI = ~RawResult;
        if (rawCandI == 0)
        {
          InvalidOperationException ex = new InvalidOperationException("All of the items in the list are above the search target item.");
          throw ex;
        }
        return rawCandI - 1;
      }
    }
    /// <summary>
    /// With the same items, target 25 gives 2 (item 30); target 35 gives ~3, which equals Count, so
    /// there is no item at or above the target and it throws.
    /// </summary>
    public int NearestIndexNotBelowTarget
    {
      get
      {
        if (RawResult >= 0) return RawResult;
        int rawCandI = ~RawResult;
        if (rawCandI >= Items.Count)
        {
          var ex = new InvalidOperationException("All of the items in the list are below the search target item.");
          throw ex;
        }
        return rawCandI;
      }
    }

    /// <summary>
    /// Like NearestIndexNotAboveTarget, but a target below all items gives index 0 instead of
    /// throwing; only an empty list throws.
    /// </summary>
    public int NearestIndexNotAboveTargetOrFirst
    {
      get
      {
        if (RawResult >= 0) return RawResult;
        if (Items.Count == 0)
        {
          var ex = new InvalidOperationException("The search had no results because the list was empty.");
          throw ex;
        }
        int rawCandI = ~RawResult;
        if (rawCandI == 0)
        {
          return 0;
        }
        return rawCandI - 1;
      }
    }
    /// <summary>
    /// A target above all items gives the last index, so target 35 over [10,20,30] gives 2; only an
    /// empty list throws.
    /// </summary>
    public int NearestIndexNotBelowTargetOrLast
    {
      get
      {
        if (RawResult >= 0) return RawResult;
        if (Items.Count == 0)
        {
          var ex = new InvalidOperationException("The search had no results because the list was empty.");
          throw ex;
        }
        int rawCandI = ~RawResult;
        if (rawCandI == Items.Count)
        {
          return Items.Count - 1;
        }
        return rawCandI;
      }
    }

    /// <summary>
    /// Never throws: a miss past the end returns Count, which is a valid insert position, and an
    /// empty list gives 0.
    /// </summary>
    public int NearestIndexNotBelowTargetOrCount
    {
      get
      {
        if (RawResult >= 0) return RawResult;
        if (Items.Count == 0)
        {
          return 0;
        }
        return ~RawResult;
      }
    }

    public int InsertAtIndex
    {
      get
      {
        return NearestIndexNotBelowTargetOrCount;
      }
    }
    /// <summary>
    /// RawResult is not updated after inserting, so later properties on this value still describe
    /// the list as it was before the insertion.
    /// </summary>
    public int InsertAt(TItem item)
    {
      int i = InsertAtIndex;
      Items.Insert(i, item);
      return i;
    }

    private void AddExceptionData(Exception ex)
    {
      BinarySearchResult<TItem> that = this;
    }


    /// <summary>
    /// Throws through HitIndex when the search found no match.
    /// </summary>
    public TItem HitItem
    {
      get { return Items[HitIndex]; }
    }    
  }
}
