using System;
using System.Collections.Generic;
using JetBrains.Util;

namespace JetBrains.UI.Avalon.TreeListView.Implementation.VirtualData
{
  /// <summary>
  /// Keeps an ascending list of half-open ranges that do not overlap, with support for add, remove,
  /// toggle and shifting offsets.
  /// </summary>
  public class RangeSetTracker
  {
    private List<TextRange> myRanges = new List<TextRange>();

    public IList<TextRange> Ranges
    {
      get { return myRanges; }
    }

    public void SetOn(TextRange range)
    {
      if (myRanges.Count == 0)
      {
        myRanges.Add(range);
        return;
      }

      // index1 is the first range that ends after range starts; index2 is the last range that
      // starts at or before range ends.
      int index1 = BinarySearch(range, RelativeToStart);
      bool found2;
      int index2 = BinarySearch(range, RelativeToEnd, out found2);
      if (!found2)
        --index2;

      // Limits index2 to the last stored range, so the range that ends the overlap can be read.
      index2 = Math.Min(index2, myRanges.Count - 1);

      TextRange mergedRList = range;

      bool state1;
      if (index1 < myRanges.Count)
      {
        TextRange rangeList = myRanges[index1];
        state1 = rangeList.Intersects(range);
      }
      else
        state1 = false;

      bool state2;
      if (state1)
        mergedRList = myRanges[index1].Join(range);

      if (index2 > index1)
      {
        TextRange oldRange = myRanges[index2];
        state2 = oldRange.Intersects(mergedRList);
      }
      else
        state2 = false;

      if (state2)
        mergedRList = myRanges[index2].Join(mergedRList);

      // All ranges from index1 to index2 are swallowed by the merge and replaced by a single
      // range.
      if (state1 || state2)
        myRanges.RemoveRange(index1, index2 + 1 - index1);

      myRanges.Insert(index1, mergedRList);
    }

    public void SetOff(TextRange range)
    {
      int index1 = BinarySearch(range, RelativeToStart);
      int index2 = BinarySearch(range, RelativeToEnd);

      // Every stored range ends at or before the start of the removed range, so nothing overlaps
      // it.
      if (index1 == myRanges.Count)
        return;

      // Every stored range starts at or after the end of the removed range.
      if (index2 == 0)
        return;

      List<TextRange> result = new List<TextRange>();

      bool state1;
      {
        var first = myRanges[index1];
        state1 = first.StrictIntersects(range);
        if (state1)
          Split(myRanges[index1], range, result);
      }

      index2 = Math.Min(index2 - 1, myRanges.Count - 1);

      bool state2 = index2 > index1 && myRanges[index2].StrictIntersects(range);
      if (state2)
        Split(myRanges[index2], range, result);

      // If the range at index2 does not overlap, it stays as it is.
      if (!state2 && index2 > index1)
        --index2;

      // If the first range does not overlap, it stays as it is.
      if (!state1)
        ++index1;

      if (index2 < index1)
        return;

      myRanges.RemoveRange(index1, index2 + 1 - index1);

      if (result.Count > 0)
        myRanges.InsertRange(index1, result);
    }

    public void Invert(TextRange range)
    {
      // Toggling goes through the range from left to right; selected parts turn off and unselected
      // gaps turn on.
      int index1 = BinarySearch(range, RelativeToStart);

      if (myRanges.Count == 0)
      {
        myRanges.Add(range);
        return;
      }

      int startIndex = index1;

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


        // Toggling an exact match only removes it.
        if (curRange == range)
        {
          myRanges.RemoveAt(startIndex);
          break;
        }

        TextRange? left1;
        TextRange? right1;
        // The parts of curRange outside range stay selected, and the parts of range outside
        // curRange become selected; right2 continues into the next loop pass.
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

      // The toggle can leave the range at index1 touching the next one, so the two are joined
      // here.
      TryJoinNext(index1);
    }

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
      // Returns zero or less while the stored range ends at or before the searched start, so the
      // search finds the first range ending after it.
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
      TextRange? nullable1;
      TextRange? nullable2;
      Split(textRange, range, out nullable1, out nullable2);
      if (nullable1.HasValue)
        result.Add(nullable1.Value);
      if (nullable2.HasValue)
        result.Add(nullable2.Value);
    }

    public static void Split(TextRange textRange, TextRange range, out TextRange? leftR, out TextRange? rightR)
    {
      // Returns the parts of the union of both ranges that lie to the left and right of range, and
      // skips empty parts.
      TextRange textRange1 = textRange.Join(range);
      var left = new TextRange(textRange1.StartOffset, range.StartOffset);
      var right = new TextRange(textRange1.EndOffset, range.EndOffset);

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
      // The search can land on a range that ends exactly at index, so the next range is checked as
      // well.
      var found = BinarySearch(range, RelativeToStart);

      if (found >= myRanges.Count)
        return false;

      var foundRange = myRanges[found];
      if (foundRange.ContainsCharIndex(index))
        return true;

      ++found;
      if (found == myRanges.Count)
        return false;
      return myRanges[found].ContainsCharIndex(index);
    }

    public void Clear()
    {
      myRanges.Clear();
    }

    public void UpdateRange(TextRange oldRange, TextRange newRange)
    {
      // A replace removes the old rows and then inserts the new ones, and later ranges move with
      // them.
      RemoveRange(oldRange);
      InsertRange(newRange);
    }

    public void UpdateRange(int offset, int oldLen, int newLen)
    {
      UpdateRange(TextRange.FromLength(offset, oldLen), TextRange.FromLength(offset, newLen));
    }

    void InsertRange(TextRange newRange)
    {
      if (newRange.IsEmpty)
        return;

      var searchIndex = BinarySearch(newRange, RelativeToStart);

      // When no range ends after the insertion point, no range has to move.
      if (searchIndex == myRanges.Count)
        return;

      int rangesIndex = searchIndex;

      if (myRanges[rangesIndex].EndOffset <= newRange.StartOffset)
        rangesIndex++;

      // A range that covers the insertion point is split there, so that only its right part moves.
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

    void RemoveRange(TextRange oldRange)
    {
      if (oldRange.IsEmpty)
        return;
      if (myRanges.Count == 0)
        return;

      // Selection inside the removed rows is cleared before the later ranges are shifted left over
      // them.
      SetOff(oldRange);

      int index1 = BinarySearch(oldRange, RelativeToStart);

      if (index1 >= myRanges.Count)
        return;

      int rangesIndex = index1;

      if (myRanges[index1].EndOffset <= oldRange.StartOffset)
        rangesIndex++;

      var lenDiff = oldRange.Length;
      for (int i = rangesIndex; i < myRanges.Count; i++)
        myRanges[i] = myRanges[i].Shift(-lenDiff);

      // Shifting can make the ranges on both sides of the removed rows touch, so they are joined.
      TryJoinNext(index1);
    }
  }
}
