/*
 * Keeps a set of integer positions as a sorted list of disjoint ranges, each covering StartOffset
 * up to but not including EndOffset. SetOn adds a range, SetOff removes one and Invert toggles
 * every position in one. Each binary-searches for the first stored range ending after the searched
 * start and the last one starting before its end. UpdateRange keeps the set aligned when a span of
 * positions is replaced: it clears and closes the old span, shifting later ranges left, then opens
 * the new span, shifting them right.
 */
using System;
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Implementation.VirtualData
{
  public class RangeSetTracker
  {
    private List<TextRange> myRanges = new List<TextRange>();

    public IList<TextRange> Ranges
    {
      get { return myRanges; }
    }

    /// <summary>
    /// Example: with [0,2), [5,7), [9,12), adding [6,10) gives firstIndex 1 and lastIndex 2. [5,7)
    /// joins into [5,10), then [9,12) joins into [5,12), and both stored ranges are replaced,
    /// leaving [0,2), [5,12). A range that overlaps neither end range is inserted at firstIndex as
    /// it is.
    /// </summary>
    public void SetOn(TextRange range)
    {
      if (myRanges.Count == 0)
      {
        myRanges.Add(range);
        return;
      }

      // firstIndex is the first range that ends after range starts; lastIndex is the last range
      // that starts at or before range ends.
      int firstIndex = BinarySearch(range, RelativeToStart);
      bool lastFound;
      int lastIndex = BinarySearch(range, RelativeToEnd, out lastFound);
      // A missing match yields the insertion point, one past the last range starting before the
      // end, so step back one.
      if (!lastFound)
        --lastIndex;

      // Limits lastIndex to the last stored range, so the range that ends the overlap can be read.
      lastIndex = Math.Min(lastIndex, myRanges.Count - 1);

      TextRange mergedRList = range;

      bool firstOverlaps;
      if (firstIndex < myRanges.Count)
      {
        TextRange rangeList = myRanges[firstIndex];
        firstOverlaps = rangeList.Intersects(range);
      }
      else
        firstOverlaps = false;

      bool lastOverlaps;
      if (firstOverlaps)
        mergedRList = myRanges[firstIndex].Join(range);

      if (lastIndex > firstIndex)
      {
        TextRange oldRange = myRanges[lastIndex];
        lastOverlaps = oldRange.Intersects(mergedRList);
      }
      else
        lastOverlaps = false;

      if (lastOverlaps)
        mergedRList = myRanges[lastIndex].Join(mergedRList);

      // All ranges from firstIndex to lastIndex are swallowed by the merge and replaced by a
      // single range.
      if (firstOverlaps || lastOverlaps)
        myRanges.RemoveRange(firstIndex, lastIndex + 1 - firstIndex);

      myRanges.Insert(firstIndex, mergedRList);
    }

    /// <summary>
    /// Example: removing [2,8) from [0,4), [6,10) splits the first range down to [0,2) and the last
    /// to [8,10), then replaces both stored ranges with those pieces.
    /// </summary>
    public void SetOff(TextRange range)
    {
      int firstIndex = BinarySearch(range, RelativeToStart);
      int lastIndex = BinarySearch(range, RelativeToEnd);

      // No stored range ends after the start, so nothing overlaps.
      if (firstIndex == myRanges.Count)
        return;

      if (lastIndex == 0)
        return;

      List<TextRange> result = new List<TextRange>();

      bool firstOverlaps;
      {
        var first = myRanges[firstIndex];
        firstOverlaps = first.StrictIntersects(range);
        if (firstOverlaps)
          Split(myRanges[firstIndex], range, result);
      }

      // Converts the insertion point to the last range starting before the end, kept within the
      // list.
      lastIndex = Math.Min(lastIndex - 1, myRanges.Count - 1);

      bool lastOverlaps = lastIndex > firstIndex && myRanges[lastIndex].StrictIntersects(range);
      if (lastOverlaps)
        Split(myRanges[lastIndex], range, result);

      // If the range at lastIndex does not overlap, it stays as it is.
      if (!lastOverlaps && lastIndex > firstIndex)
        --lastIndex;

      // A first range that does not overlap is kept, so removal begins after it.
      if (!firstOverlaps)
        ++firstIndex;

      if (lastIndex < firstIndex)
        return;

      myRanges.RemoveRange(firstIndex, lastIndex + 1 - firstIndex);

      if (result.Count > 0)
        myRanges.InsertRange(firstIndex, result);
    }

    /// <summary>
    /// Example: toggling [0,8) over [2,5) removes [2,5) and inserts [0,2). The leftover [5,8) is
    /// carried past that point and appended, giving [0,2), [5,8).
    /// </summary>
    public void Invert(TextRange range)
    {
      int firstIndex = BinarySearch(range, RelativeToStart);

      if (myRanges.Count == 0)
      {
        myRanges.Add(range);
        return;
      }

      int startIndex = firstIndex;

      if (startIndex < myRanges.Count)
      {
        var current = myRanges[startIndex];
        if (current.EndOffset <= range.StartOffset)
        {
          startIndex++;
        }
      }

      while (true)
      {
        if (startIndex >= myRanges.Count)
        {
          if (!range.IsEmpty)
            myRanges.Add(range);
          break;
        }

        var curRange = myRanges[startIndex];
        // The rest of the range lies before curRange: it is joined to curRange when they touch,
        // otherwise inserted ahead of it.
        if (range.EndOffset <= curRange.StartOffset)
        {

          if (!range.IsEmpty)
          {
            if (range.EndOffset == curRange.StartOffset)
            {
              myRanges[startIndex] = myRanges[startIndex].Join(range);
            }
            else
            {
              myRanges.Insert(startIndex, range);
              // no join needed 
            }
          }

          break;
        }


        if (curRange == range)
        {
          myRanges.RemoveAt(startIndex);
          break;
        }

        // left1 and right1 are the parts of curRange outside range, and left2 and right2 the parts
        // of range outside curRange; they are inserted in offset order. right2, if any, is carried
        // on against the following stored ranges.
        TextRange? left1;
        TextRange? right1;
        Split(curRange, range, out left1, out right1);

        TextRange? left2;
        TextRange? right2;
        Split(range, curRange, out left2, out right2);

        myRanges.RemoveAt(startIndex);

        if (left1.HasValue)
        {
          myRanges.Insert(startIndex, left1.Value);
          ++startIndex;
        }

        if (left2.HasValue)
        {
          myRanges.Insert(startIndex, left2.Value);
          ++startIndex;
        }

        if (right1.HasValue)
          myRanges.Insert(startIndex, right1.Value);

        if (!right2.HasValue)
          break;
        range = right2.Value;
      }

      // The toggle can leave the range at firstIndex touching the next one, so the two are
      // joined here.
      TryJoinNext(firstIndex);
    }

    /// <summary>
    /// Merges the range at startIndex with the next one when the first ends where the next starts;
    /// indices outside the list do nothing.
    /// </summary>
    void TryJoinNext(int startIndex)
    {
      if (startIndex + 1 >= myRanges.Count)
        return;
      if (startIndex < 0)
        return;
      var current = myRanges[startIndex];
      if (current.EndOffset == myRanges[startIndex + 1].StartOffset)
      {
        myRanges[startIndex] = myRanges[startIndex].Join(myRanges[startIndex + 1]);
        myRanges.RemoveAt(startIndex + 1);
      }
    }


    int BinarySearch(TextRange range, Func<TextRange, TextRange, int> comparer)
    {
      bool found;
      return BinarySearch(range, comparer, out found);
    }

    /// <summary>
    /// List.BinarySearch returns the complement of the insertion point when nothing compares equal;
    /// the code flips it back and sets found to tell the two cases apart.
    /// </summary>
    int BinarySearch(TextRange range, Func<TextRange, TextRange, int> comparer, out bool found)
    {
      var index = myRanges.BinarySearch(range, new DelegateComparer(comparer));

      found = index >= 0;
      if (index >= 0)
        return index;

      return ~index;
    }

    static int RelativeToStart(TextRange inCollection, TextRange searched)
    {
      return inCollection.EndOffset - searched.StartOffset;
    }

    static int RelativeToEnd(TextRange inCollection, TextRange searched)
    {
      return inCollection.StartOffset - searched.EndOffset;
    }

    private class DelegateComparer : IComparer<TextRange>
    {
      private readonly Func<TextRange, TextRange, int> myComparer;

      public DelegateComparer(Func<TextRange, TextRange, int> comparer)
      {
        myComparer = comparer;
      }

      public int Compare(TextRange inCollection, TextRange searched)
      {
        return myComparer(inCollection, searched);
      }
    }

    internal static void Split(TextRange textRange, TextRange range, List<TextRange> result)
    {
      TextRange? left;
      TextRange? right;
      Split(textRange, range, out left, out right);
      if (left.HasValue)
        result.Add(left.Value);
      if (right.HasValue)
        result.Add(right.Value);
    }

    /// <summary>
    /// Builds the piece from the union's start to range's start and the piece between range's end
    /// and the union's end, ordering each piece's offsets; empty pieces come back as null. When
    /// textRange overlaps range these are the parts of textRange outside it: for example, [6,10)
    /// against [2,8) leaves only [8,10).
    /// </summary>
    public static void Split(TextRange textRange, TextRange range, out TextRange? leftR, out TextRange? rightR)
    {
      TextRange union = textRange.Join(range);
      var left = new TextRange(union.StartOffset, range.StartOffset);
      var right = new TextRange(union.EndOffset, range.EndOffset);

      left = left.Normalized();
      right = right.Normalized();

      leftR = left.IsEmpty ? null : new TextRange?(left);
      rightR = right.IsEmpty ? null : new TextRange?(right);
    }

    public bool Contains(int index)
    {
      if (myRanges.Count == 0)
        return false;

      var range = new TextRange(index, index + 1);
      var found = BinarySearch(range, RelativeToStart);

      if (found >= myRanges.Count)
        return false;

      var foundRange = myRanges[found];
      if (foundRange.ContainsCharIndex(index))
        return true;

      // The search can stop on a range ending exactly at index, so the following range is checked
      // too.
      ++found;
      if (found == myRanges.Count)
        return false;
      return myRanges[found].ContainsCharIndex(index);
    }

    public void Clear()
    {
      myRanges.Clear();
    }

    /// <summary>
    /// Example: with [10,20), replacing 2 positions at 5 by 4 first shifts the range to [8,18),
    /// then to [12,22).
    /// </summary>
    public void UpdateRange(TextRange oldRange, TextRange newRange)
    {
      RemoveRange(oldRange);
      InsertRange(newRange);
    }

    public void UpdateRange(int offset, int oldLen, int newLen)
    {
      UpdateRange(TextRange.FromLength(offset, oldLen), TextRange.FromLength(offset, newLen));
    }

    /// <summary>
    /// Opens a gap of newRange's length at its start. A range containing that start is split there,
    /// and everything from that point shifts right, so the new positions are not in the set.
    /// </summary>
    void InsertRange(TextRange newRange)
    {
      if (newRange.IsEmpty)
        return;

      var searchIndex = BinarySearch(newRange, RelativeToStart);

      if (searchIndex == myRanges.Count)
        return;

      int rangesIndex = searchIndex;

      if (myRanges[rangesIndex].EndOffset <= newRange.StartOffset)
        rangesIndex++;

      if (rangesIndex < myRanges.Count && myRanges[rangesIndex].ContainsCharIndex(newRange.StartOffset))
      {
        var rangeContainedNewRangeStart = myRanges[rangesIndex];
        var splittedLeft = new TextRange(rangeContainedNewRangeStart.StartOffset, newRange.StartOffset);
        var splittedRight = new TextRange(newRange.StartOffset, rangeContainedNewRangeStart.EndOffset);

        myRanges.RemoveAt(rangesIndex);
        if (!splittedLeft.IsEmpty)
        {
          myRanges.Insert(rangesIndex, splittedLeft);
          ++rangesIndex;
        }
        if (!splittedRight.IsEmpty)
          myRanges.Insert(rangesIndex, splittedRight);
      }


      int lenDiff = newRange.Length;
      for (int i = rangesIndex; i < myRanges.Count; i++)
        myRanges[i] = myRanges[i].Shift(lenDiff);
    }

    /// <summary>
    /// Clears the old positions, shifts the ranges after them left by their length, then joins the
    /// range at firstIndex with the next one. For example, [0,5), [7,10) minus [5,7) becomes [0,8).
    /// </summary>
    void RemoveRange(TextRange oldRange)
    {
      if (oldRange.IsEmpty)
        return;
      if (myRanges.Count == 0)
        return;

      SetOff(oldRange);

      int firstIndex = BinarySearch(oldRange, RelativeToStart);

      if (firstIndex >= myRanges.Count)
        return;

      int rangesIndex = firstIndex;

      if (myRanges[firstIndex].EndOffset <= oldRange.StartOffset)
        rangesIndex++;

      var lenDiff = oldRange.Length;
      for (int i = rangesIndex; i < myRanges.Count; i++)
        myRanges[i] = myRanges[i].Shift(-lenDiff);

      TryJoinNext(firstIndex);
    }
  }
}
