/*
 * Tracks rangeable items over a document by cutting the text into ordered intervals, each holding
 * the set of items that cover it, alongside a flat set of all items for enumeration and Contains.
 * Add and Remove use GetGLBIndex to find the interval where an item starts, split it, update the
 * sets of every interval the item spans, and call MergeElementsPossibly on neighbours. Edits are
 * handled in two steps: BeforeDocumentChange snapshots the items that touch the old extent
 * together with the current modification stamp. The change is then applied once, either by
 * OnDocumentChange or earlier by any query that finds the stamp has moved, which drops invalid
 * items, reclassifies the rest and shifts later intervals.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using Math=System.Math;

namespace JetBrains.TextControl.Data
{
  public partial class RangeableContainer<TItem, TSet>: IRangeableContainer<TItem>
    where TItem: IRangeable
    where TSet: class, IRangeableSet<TItem>
  {
    /// <summary>
    /// One piece of the partition; both the range and the set are replaced in place as intervals
    /// are split, shifted or merged.
    /// </summary>
    [DebuggerDisplay("[{Range}] ({RangeableSet})")]
    private class Interval
    {
      [NotNull]
      public TextRange Range;
      [NotNull]
      public TSet RangeableSet;

      public Interval([NotNull] TextRange range, [NotNull] TSet rangeableSet)
      {
        Range = range;
        RangeableSet = rangeableSet;
      }
    }

    /// <summary>
    /// Cursor over the interval list by index; because it is a struct, each copy moves
    /// independently, and GetRange and GetRangableSet may be used only while Valid returns true.
    /// </summary>
    private struct RangeIterator: IRangeIterator<TItem>
    {
      [NotNull] private readonly List<Interval> myRanges;
      private int myIndex;

      internal RangeIterator([NotNull] List<Interval> ranges, int index)
      {
        myRanges = ranges;
        myIndex = index;
      }

      public bool Next()
      {
        if (myIndex < myRanges.Count)
        {
          myIndex++;
          return true;
        }
        return false;
      }

      public bool Prev()
      {
        if (myIndex >= 0)
        {
          myIndex--;
          return true;
        }
        return false;
      }

      public TextRange GetRange()
      {
        return myRanges[myIndex].Range;
      }

      public IRangeableSet<TItem> GetRangableSet()
      {
        return myRanges[myIndex].RangeableSet;
      }

      public bool Valid()
      {
        return myIndex >= 0 && myIndex < myRanges.Count;
      }
    }

    /// <summary>
    /// Snapshot taken by BeforeDocumentChange: TimeStamp is the document stamp before the edit,
    /// Handled marks that the edit was already applied, and Ranges maps each affected item to its
    /// range before the edit.
    /// </summary>
    private class DocumentChangeData
    {
      public int TimeStamp;
      public bool Handled;
      public DocumentChange Args;
      [NotNull] public Dictionary<TItem, TextRange> Ranges;
    }

    [NotNull] private readonly IRangableSetFactory<TItem, TSet> mySetFactory;

    [NotNull] private readonly IDocument myDocument;
    [NotNull] private readonly IShellLocks myLocks;

    /// <summary>
    /// Kept ordered by start offset so that GetGLBIndex can binary-search it.
    /// </summary>
    [NotNull] private readonly List<Interval> myIntervals;
    [NotNull] private readonly HashSet<TItem> myRangeables = new HashSet<TItem>();

    /// <summary>
    /// Set by BeforeDocumentChange and cleared by OnDocumentChange.
    /// </summary>
    private DocumentChangeData myDocumentChangeData = null;

    public RangeableContainer(
      [NotNull] IDocument document,
      [NotNull] IShellLocks locks,
      [NotNull] IRangableSetFactory<TItem, TSet> setFactory)
    {
      myDocument = document;
      myLocks = locks;
      mySetFactory = setFactory;
      // The single starting interval spans 0 to the text length with an empty set, so every offset
      // in the document falls in some interval.
      myIntervals = new List<Interval> {new Interval(new TextRange(0, myDocument.GetTextLength()), mySetFactory.CreateEmpty())};
    }

    public event Action<TItem> RemovedOnDocumentChange;

    /// <summary>
    /// Returns true only when a snapshot exists, is not yet applied and the document stamp still
    /// equals the snapshot's, meaning the edit has been announced but not made; callers then record
    /// their own changes in the snapshot. If the stamp has moved, the edit is applied here and
    /// false is returned, so readers never see intervals at pre-edit offsets.
    /// </summary>
    private bool EnsureUpdated()
    {
      if (myDocumentChangeData == null)
        return false;
      if (myDocumentChangeData.Handled)
        return false;
      if (myDocumentChangeData.TimeStamp == myDocument.LastModificationStamp)
      {
        return true;
      }
      OnDocumentChangeImpl(myDocumentChangeData);
      return false;
    }

    /// <summary>
    /// Add rangeable to interval container
    /// </summary>
    public void Add(TItem rangeable)
    {
      bool registered = EnsureUpdated();
      AddImpl(rangeable);
      // Recording the range lets the pending edit reclassify an item that was added after the
      // snapshot was taken.
      if (registered)
        myDocumentChangeData.Ranges[rangeable] = rangeable.Range;
      return;
    }

    /// <summary>
    /// The item's range must lie within the covered text, because the loop over following intervals
    /// relies on some interval ending at or after the item's end. Example with intervals [0,10){}
    /// and [10,20){}: adding x at [5,15) trims the first to [0,5), inserts [5,10){x}, narrows the
    /// second to [10,15){x} and inserts [15,20){} after it.
    /// </summary>
    private void AddImpl(TItem rangeable)
    {
      TextRange elementRange = rangeable.Range;

      myRangeables.Add(rangeable);
      int lastIndex = GetGLBIndex(elementRange.StartOffset);

      Interval interval = myIntervals[lastIndex];
      // The last interval starting at or before the item's start must reach that start; otherwise
      // the item lies past the covered text.
      if (interval.Range.EndOffset < elementRange.StartOffset)
      {
        Assertion.Fail("Ranges error: range={0}, elementRange={1}, type={2}",
          elementRange, interval.Range, GetType());
      }
      int lastIntervalEnd = interval.Range.EndOffset;
      // When the item ends within this one interval, SplitRangeElement does all the work and the
      // rest of this method is skipped.
      if (lastIntervalEnd < elementRange.EndOffset)
      {
        // The item starts inside the interval, so only the part from the item's start onward gets
        // a copied set that also holds the item.
        if (interval.Range.StartOffset < elementRange.StartOffset)
        {
          // interval is not empty and intersects with given range (1a)
          interval.Range = new TextRange(interval.Range.StartOffset, elementRange.StartOffset);

          // create new range for new and old elements
          TSet newSet = mySetFactory.CreateCopy(interval.RangeableSet);
          newSet.Add(rangeable);
          lastIndex++;
          myIntervals.Insert(lastIndex, new Interval(new TextRange(elementRange.StartOffset, lastIntervalEnd), newSet));
        }
        else
        {
          // interval is empty or is within the given range (2)
          interval.RangeableSet.Add(rangeable);
        }
      }
      else
      {
        // last existing interval if longer than addable range (1c)

        SplitRangeElement(interval, lastIndex, rangeable);
        return;
      }

      // insert range to all other intervals (within given range)
      int index = lastIndex + 1;
      while (myIntervals[index].Range.EndOffset < elementRange.EndOffset)
      {
        myIntervals[index].RangeableSet.Add(rangeable);
        index++;
      }

      // the last interval of the set
      Interval lastInterval = myIntervals[index];
      // The copy is taken before the item is added, so the remainder beyond the item's end keeps
      // only the older items.
      int lastIntervalEnd2 = lastInterval.Range.EndOffset;

      // create the new set for new and old elements
      TSet newSet2 = mySetFactory.CreateCopy(lastInterval.RangeableSet);
      lastInterval.Range = new TextRange(lastInterval.Range.StartOffset, elementRange.EndOffset);
      lastInterval.RangeableSet.Add(rangeable); // add the new

      if (elementRange.EndOffset < lastIntervalEnd2)
      {
        // (1b)
        myIntervals.Insert(index + 1, new Interval(new TextRange(elementRange.EndOffset, lastIntervalEnd2), newSet2));
      }
    }

    /// <summary>
    /// Handles an item that ends inside one interval by cutting that interval into up to three
    /// pieces. Example with [0,20){a} and x at [5,8): the result is [0,5){a}, [5,8){a,x} and
    /// [8,20){a}, where the last piece is built from a copy of the original set.
    /// </summary>
    private void SplitRangeElement(Interval interval, int intervalIndex, TItem rangeable)
    {
      int lastIntervalEnd = interval.Range.EndOffset;
      TextRange elementRange = rangeable.Range;
      TSet lastSet = interval.RangeableSet;

      if (interval.Range.StartOffset < elementRange.StartOffset)
      {
        // intervals intersection (1a)
        interval.Range = new TextRange(interval.Range.StartOffset, elementRange.StartOffset);

        TSet newSet;
        // The offsets are equal only for a zero-length item at the interval's end; its new empty
        // interval then keeps only those items of the interval that extend past that offset.
        if (elementRange.StartOffset != lastIntervalEnd)
        {
          newSet = mySetFactory.CreateCopy(interval.RangeableSet);
        }
        else
        {
          newSet = mySetFactory.CreateEmpty();
          foreach (TItem elem in interval.RangeableSet)
          {
            if (elem.Range.EndOffset > lastIntervalEnd)
              newSet.Add(elem);
          }

        }
        newSet.Add(rangeable);
        intervalIndex++;
        myIntervals.Insert(intervalIndex,
          new Interval(new TextRange(elementRange.StartOffset, elementRange.EndOffset), newSet));
      }
      else
      {
        // intervals match
        TSet set = mySetFactory.CreateCopy(interval.RangeableSet);
        // The interval starts where the item starts, so it takes a fresh copy of its set plus the
        // item and shrinks to the item's range; for example, [10,20){a} with x at [10,12) becomes
        // [10,12){a,x}.
        set.Add(rangeable);
        interval.RangeableSet = set;
        interval.Range = new TextRange(elementRange.StartOffset, elementRange.EndOffset);
      }
      // The leftover tail after the item's end keeps the original set, without the item.
      if (elementRange.EndOffset < lastIntervalEnd)
      {
        // (1c)
        intervalIndex++;
        myIntervals.Insert(intervalIndex,
          new Interval(new TextRange(elementRange.EndOffset, lastIntervalEnd), mySetFactory.CreateCopy(lastSet)));
      }
    }

    IEnumerator IEnumerable.GetEnumerator()
    {
      return GetEnumerator();
    }

    public IEnumerator<TItem> GetEnumerator()
    {
      EnsureUpdated();
      return myRangeables.GetEnumerator();
    }

    public bool Contains(TItem rangeable)
    {
      EnsureUpdated();
      return myRangeables.Contains(rangeable);
    }

    public void Remove(TItem rangeable)
    {
      bool registered = EnsureUpdated();
      myRangeables.Remove(rangeable);
      RemoveImpl(rangeable.Range, rangeable);
      if (registered)
        myDocumentChangeData.Ranges.Remove(rangeable);
      return;
    }

    /// <summary>
    /// The range is passed separately because, during edit handling, the intervals still reflect
    /// the snapshotted range rather than the item's current one. The item is removed from the
    /// interval holding the range's start and from each following interval that starts before the
    /// range's end, with MergeElementsPossibly called at the first interval and at the boundary.
    /// </summary>
    private void RemoveImpl(TextRange range, TItem rangeable)
    {
      int index = GetGLBIndex(range.StartOffset);
      Interval interval = myIntervals[index];
      TextRange elementRange = interval.Range;
      TSet rangeablesSet = interval.RangeableSet;
      rangeablesSet.Remove(rangeable);

      index = MergeElementsPossibly(index);

      // If the start interval already reaches the item's end, only the next interval needs a merge
      // check.
      if (elementRange.EndOffset >= range.EndOffset)
      {
        // removed rangeable belongs to one interval only
        if (index + 1 < myIntervals.Count)
          MergeElementsPossibly(index + 1);
      }
      else
      {
        index++;

        // else search more...
        for (; index < myIntervals.Count; index++)
        {
          Interval nextInterval = myIntervals[index];
          // The first interval starting at or past the item's end never held the item, so the scan
          // stops there.
          if (nextInterval.Range.StartOffset >= range.EndOffset)
          {
            MergeElementsPossibly(index);
            return;
          }
          nextInterval.RangeableSet.Remove(rangeable);
        }
      }
    }

    /// <summary>
    /// Must run before the document changes: it collects the valid items whose current ranges
    /// intersect the old extent and stores them with the current stamp, replacing any earlier
    /// snapshot. The edit itself is applied later, by OnDocumentChange or by EnsureUpdated.
    /// </summary>
    public void BeforeDocumentChange(DocumentChange change)
    {
      TextRange changedRange = change.OldExtent;
      Dictionary<TItem, TextRange> ranges = new Dictionary<TItem, TextRange>();

      foreach (TItem myRangeable in GetAllOverRange(changedRange))
      {
        TextRange elementRange = myRangeable.Range;
        if (changedRange.Intersects(elementRange))
        {
          ranges.Add(myRangeable, elementRange);
        }
      }
      myDocumentChangeData = new DocumentChangeData
        {
          Ranges = ranges,
          TimeStamp = myDocument.LastModificationStamp,
          Args = change,
          Handled = false
        };
    }


    /// <summary>
    /// Needs a prior BeforeDocumentChange, since the snapshot it reads is created there; it applies
    /// the edit unless a query already has, and then clears the snapshot.
    /// </summary>
    public void OnDocumentChange(DocumentChange change)
    {
      if (!myDocumentChangeData.Handled)
        OnDocumentChangeImpl(myDocumentChangeData);
      myDocumentChangeData = null;
    }

    /// <summary>
    /// Example: replacing 5 characters at offset 10 with 2 gives an old end offset of 15 and a
    /// delta of -3; firstInterval and lastInterval are then the intervals holding offsets 10 and
    /// 15.
    /// </summary>
    private void OnDocumentChangeImpl(DocumentChangeData changeData)
    {
      LocalList<TItem> toBeRemoved, left, leftOverlap, rightOverlap, right, overlapping;
      SortChangedRangeables(changeData.Args, out toBeRemoved, out left, out leftOverlap, out rightOverlap, out right,
        out overlapping);

      // Invalid items were already removed from the intervals while sorting; here they leave the
      // flat set and subscribers are notified.
      foreach (TItem rangeable in toBeRemoved)
      {
        myRangeables.Remove(rangeable);
        if (RemovedOnDocumentChange != null) RemovedOnDocumentChange(rangeable);
      }

      int currentDocumentStartOffset = changeData.Args.StartOffset;
      int currentDocumentEndOffset = changeData.Args.StartOffset + changeData.Args.OldLength;
      int currentDocumentDeltaLength = changeData.Args.NewLength - changeData.Args.OldLength;
      int firstInterval = GetGLBIndex(currentDocumentStartOffset);
      int lastInterval = GetGLBIndex(currentDocumentEndOffset);

      // The edit lies within a single interval, so that interval is stretched or split and nothing
      // needs collapsing.
      if (lastInterval == firstInterval)
      {
        Interval intervalPair = myIntervals[firstInterval];

        if (intervalPair.Range.StartOffset < currentDocumentStartOffset)
        {
          // An insertion exactly at the interval's end gets its own new interval holding the
          // leftOverlap and overlapping items; both indexes move past it so the shift below starts
          // after it.
          if (changeData.Args.OldLength == 0 && intervalPair.Range.EndOffset == currentDocumentStartOffset)
          {
            TSet setForNewInterval = mySetFactory.CreateEmpty();
            foreach (TItem myRangeable in leftOverlap)
              setForNewInterval.Add(myRangeable);
            foreach (TItem rangeable in overlapping)
              setForNewInterval.Add(rangeable);
            myIntervals.Insert(firstInterval + 1, new Interval(
              new TextRange(currentDocumentStartOffset, currentDocumentStartOffset + currentDocumentDeltaLength),
              setForNewInterval));
            lastInterval++;
            firstInterval++;
          }
          else
          {
            // Otherwise the edit lies inside the interval, which grows or shrinks by the delta.
            intervalPair.Range = new TextRange(intervalPair.Range.StartOffset,
              intervalPair.Range.EndOffset + currentDocumentDeltaLength);
          }
        }
        else
        {
          // The interval starts at the edit, so a new interval for the edited text, holding the
          // overlapping items, is inserted in front, and the old interval now starts where that
          // text ends.
          int updatedIntervalEnd = intervalPair.Range.StartOffset + currentDocumentDeltaLength;
          TSet setForNewInterval = mySetFactory.CreateEmpty();
          foreach (TItem rangeable in overlapping)
            setForNewInterval.Add(rangeable);
          Interval intervalForNewPair = new Interval(
            new TextRange(currentDocumentStartOffset, updatedIntervalEnd), setForNewInterval);

          myIntervals.Insert(firstInterval, intervalForNewPair);

          intervalPair.Range = new TextRange(updatedIntervalEnd, intervalPair.Range.EndOffset);

          lastInterval++;
        }
      }

      // Each interval after the edit moves by the delta; for example, with a delta of -3 an
      // interval at [30,40) becomes [27,37).
      for (int j = lastInterval + 1; j < myIntervals.Count; j++)
      {
        Interval interval = myIntervals[j];
        interval.Range = interval.Range.Shift(currentDocumentDeltaLength);
      }

      // The edit spans several intervals: those strictly between the first and the last are
      // dropped, the first is cut to end at the edit start, the last is cut to start at the end of
      // the new text, and a new middle interval covering the new text is inserted. Example:
      // intervals [5,12) and [12,18), with 5 characters at 10 replaced by 2, become [5,10),
      // [10,12) and [12,15).
      if (firstInterval != lastInterval)
      {
        Interval startInterval = myIntervals[firstInterval];
        Interval endInterval = myIntervals[lastInterval];

        TextRange startRange = new TextRange(startInterval.Range.StartOffset, changeData.Args.StartOffset);
        TextRange endRange = new TextRange(changeData.Args.StartOffset + changeData.Args.NewLength,
          endInterval.Range.EndOffset + (changeData.Args.NewLength - changeData.Args.OldLength));

        for (int i = firstInterval + 1; i < lastInterval; i++)
        {
          // remove after first to merge into one interval
          myIntervals.RemoveAt(firstInterval + 1);
        }
        // Items ending at the edit start stay with the start piece, unless that piece is now empty
        // and the item is not, and they leave the end piece.
        foreach (TItem overlap in left)
        {
          if (startRange.Length == 0 && overlap.Range.Length > 0)
            startInterval.RangeableSet.Remove(overlap);
          else
            startInterval.RangeableSet.Add(overlap);
          endInterval.RangeableSet.Remove(overlap);
        }
        // Items starting where the new text ends belong only to the end piece.
        foreach (TItem overlap in right)
        {
          startInterval.RangeableSet.Remove(overlap);
          endInterval.RangeableSet.Add(overlap);
        }

        // Items touching the new text from the left or from the right, and items spanning it, form
        // the middle interval's set and are removed from the opposite side piece.
        TSet setForMiddleInterval = mySetFactory.CreateEmpty();
        foreach (TItem rangeable in leftOverlap)
        {
          setForMiddleInterval.Add(rangeable);
          endInterval.RangeableSet.Remove(rangeable);
        }
        foreach (TItem rangeable in rightOverlap)
        {
          setForMiddleInterval.Add(rangeable);
          startInterval.RangeableSet.Remove(rangeable);
        }

        foreach (TItem rangeable in overlapping)
        {
          setForMiddleInterval.Add(rangeable);
        }

        startInterval.Range = startRange;
        endInterval.Range = endRange;
        myIntervals.Insert(firstInterval + 1,
          new Interval(new TextRange(startInterval.Range.EndOffset, endInterval.Range.StartOffset),
            setForMiddleInterval));
      }
      // Up to four consecutive intervals around the edit are offered to MergeElementsPossibly,
      // each call continuing from the index the previous one returned; Handled then prevents a
      // second application.
      int index = MergeElementsPossibly(firstInterval);
      index = MergeElementsPossibly(index + 1);
      index = MergeElementsPossibly(index + 1);
      MergeElementsPossibly(index + 1);
      changeData.Handled = true;
    }

    /// <summary>
    /// Sorts the snapshotted items by comparing their current ranges with the new text [start,
    /// start + NewLength). Invalid items are removed from the intervals using their snapshotted
    /// range, which still matches the interval layout, and are listed for removal. left gets items
    /// ending at or before the edit start, leftOverlap items ending exactly at the new end,
    /// overlapping items running past it, and right items starting at the new end.
    /// </summary>
    private void SortChangedRangeables(DocumentChange args, out LocalList<TItem> toBeRemoved,
      out LocalList<TItem> left, out LocalList<TItem> leftOverlap, out LocalList<TItem> rightOverlap,
      out LocalList<TItem> right, out LocalList<TItem> overlapping)
    {
      toBeRemoved = new LocalList<TItem>();
      left = new LocalList<TItem>();
      leftOverlap = new LocalList<TItem>();
      rightOverlap = new LocalList<TItem>();
      right = new LocalList<TItem>();
      overlapping = new LocalList<TItem>();
      foreach (TItem element in myDocumentChangeData.Ranges.Keys)
      {
        TextRange elementRange = myDocumentChangeData.Ranges[element];
        if (!element.IsValid)
        {
          RemoveImpl(elementRange, element);
          toBeRemoved.Add(element);
          continue;
        }

        int end = args.StartOffset + args.NewLength;
        TextRange newRange = element.Range;

        if (newRange.StartOffset <= args.StartOffset)
        {
          // When both the item and the new text are empty, position alone decides: an item ending
          // before the edit point goes to left, any other to leftOverlap.
          if (newRange.Length == 0 && args.NewLength == 0)
          {
            if (newRange.EndOffset < args.StartOffset)
              left.Add(element);
            else
              leftOverlap.Add(element);
          }
          else if (newRange.EndOffset == args.StartOffset)
          {
            left.Add(element);
          }
          else if (newRange.EndOffset == end)
          {
            leftOverlap.Add(element);
          }
          else if (newRange.EndOffset > end)
          {
            overlapping.Add(element);
          }
        }
        else if (newRange.EndOffset >= end)
        {
          if (newRange.StartOffset == args.StartOffset)
          {
            rightOverlap.Add(element);
          }
          else if (newRange.StartOffset == end)
          {
            right.Add(element);
          }
        }
        // This check runs after the branches above, so a zero-length item at the edit point is
        // also listed here, with left when text was inserted and otherwise with leftOverlap.
        if (newRange.StartOffset == args.StartOffset && newRange.EndOffset == args.StartOffset)
        {
          if (args.NewLength > 0)
            left.Add(element);
          else
            leftOverlap.Add(element);
        }
      }
    }

    IRangeIterator<TItem> IRangeableContainer<TItem>.Iterate()
    {
      return Iterate();
    }

    private RangeIterator Iterate()
    {
      EnsureUpdated();
      return new RangeIterator(myIntervals, 0);
    }

    IRangeIterator<TItem> IRangeableContainer<TItem>.Iterate(int documentOffset)
    {
      return Iterate(documentOffset);
    }

    private RangeIterator Iterate(int documentOffset)
    {
      EnsureUpdated();
      return new RangeIterator(myIntervals, GetGLBIndex(documentOffset));
    }

    /// <summary>
    /// Collects valid items from the interval holding the range's start onward, stopping at the
    /// first interval that ends past the range's end, so items found only in that partly covered
    /// interval are left out.
    /// </summary>
    IEnumerable<TItem> IRangeableContainer<TItem>.GetAllInRange(TextRange range)
    {
      EnsureUpdated();
      JetHashSet<TItem> elements = new JetHashSet<TItem>();
      RangeIterator iterator = Iterate(range.StartOffset);
      while (iterator.Valid() && iterator.GetRange().EndOffset <= range.EndOffset)
      {
        iterator.GetRangableSet().AddAllValidTo(elements);
        iterator.Next();
      }
      return elements;
    }

    IEnumerable<TItem> IRangeableContainer<TItem>.GetAllOverRange(TextRange range)
    {
      return GetAllOverRange(range);
    }

    /// <summary>
    /// Starts one offset before the range's start, clamped at 0, so that an interval ending exactly
    /// at the start is included, and stops only at an interval starting after the range's end.
    /// Example: for [10,20) the scan begins at the interval holding offset 9 and includes an
    /// interval starting at 20.
    /// </summary>
    private JetHashSet<TItem> GetAllOverRange(TextRange range)
    {
      EnsureUpdated();
      JetHashSet<TItem> elements = new JetHashSet<TItem>();
      RangeIterator iterator = Iterate(Math.Max(range.StartOffset - 1, 0));
      while (iterator.Valid())
      {
        TextRange eachRange = iterator.GetRange();
        if (eachRange.StartOffset > range.EndOffset)
          break;
        iterator.GetRangableSet().AddAllValidTo(elements);
        iterator.Next();
      }
      return elements;
    }

    /// <summary>
    /// Finds the last interval starting at or before the offset. When no start equals the offset,
    /// List.BinarySearch returns the complement of the insertion point, so -index - 1 - 1 is the
    /// interval before it: with starts 0, 5 and 10, offset 7 yields -3 and then index 1. When
    /// several intervals share the start, as zero-length ones do, the loop walks back to the first
    /// of them.
    /// </summary>
    private int GetGLBIndex(int offset)
    {
      // The comparer reads only the probe's start offset, so its set can be left null.
      Interval interval = new Interval(new TextRange(offset, offset), default(TSet));
      int index = myIntervals.BinarySearch(interval, StartOffsetComparer.INSTANCE);
      if (index < 0) index = (-index - 1) - 1;
      if (myIntervals[index].Range.StartOffset == offset)
      {
        for (; index > 0 && myIntervals[index - 1].Range.StartOffset == offset; index--)
        {
        }
      }
      return index;
    }

    /// <summary>
    /// Orders intervals by start offset alone, which is all that GetGLBIndex needs.
    /// </summary>
    private sealed class StartOffsetComparer : IComparer<Interval>
    {
      [NotNull]
      public static readonly StartOffsetComparer INSTANCE = new StartOffsetComparer();

      public int Compare(Interval x, Interval y)
      {
        int xoffset = x.Range.StartOffset;
        int yoffset = y.Range.StartOffset;

        if (xoffset < yoffset)
          return -1;
        if (xoffset == yoffset)
          return 0;
        return 1;
      }
    }
  }
}
