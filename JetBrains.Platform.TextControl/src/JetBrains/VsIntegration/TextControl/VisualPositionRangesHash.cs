/*
 * Looks up which of a fixed list of document line-column ranges contains a position or a line. The
 * constructor keeps the non-null ranges in their given order, and the searches assume that order
 * runs by position. Lookups pick a comparison strategy, by full position or by line only, and hand
 * it to FindRange. Because USE_BINSEARCH is 0, any non-empty array is bisected, and only an empty
 * one goes to the linear scan.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.Application;
using JetBrains.DocumentModel;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.Util.DataStructures;
using System;

namespace JetBrains.VsIntegration.TextControl
{
  public class VisualPositionRangesHash : IVisualPositionRangesHash
  {
    // We can calculate visual positions using linear & binsearch algo.

    private const int USE_BINSEARCH = 0;

    private readonly DocLineColumnRange[] myPositions;

    public VisualPositionRangesHash(IEnumerable<DocLineColumnRange?> positions)
    {
      // Null entries are dropped; the remaining order is kept and also exposed by SortedRanges.
      myPositions = positions.Where(pos => pos != null).Select(pos => pos.Value).ToArray();
    }

    private interface ICompareProvider
    {
      bool IsLeftTo(DocumentCoords range, object data);
      bool Contains(DocLineColumnRange range, object data);
      bool IsRightTo(DocumentCoords range, object data);
    }

    private DocLineColumnRange? FindRangeLinear(ICompareProvider prov, object data)
    {
      // A target past the end of the last range can't be contained in any range.
      if (myPositions.Length > 0 && prov.IsLeftTo(myPositions[myPositions.Length - 1].End, data))
        return null;
      for (int i = 0; i < myPositions.Length; ++i)
      {
        if (!prov.IsLeftTo(myPositions[i].End, data))
        {
          if (i == 0)
            break;

          // In case of overlapping ranges iterate to left.
          if (prov.Contains(myPositions[i - 1], data))
            return myPositions[i - 1];
          if (prov.Contains(myPositions[i], data))
            return myPositions[i];

          break;
        }
      }

      return null;
    }

    private DocLineColumnRange? FindRangeBinSearch(ICompareProvider prov, object data)
    {
      int left = 0;
      int right = myPositions.Length - 1;

      // Callers must pass a non-empty array, since right would be -1 otherwise; FindRange ensures
      // this.
      if (prov.IsLeftTo(myPositions[right].End, data))
        return null;

      {
        // These checks set up the loop's bounds: the first range starts at or before the target,
        // the last ends at or after it, and neither endpoint contains it.
        if (prov.IsRightTo(myPositions[left].Start, data))
          return null;
        if (prov.Contains(myPositions[left], data))
          return myPositions[left];
        if (prov.Contains(myPositions[right], data))
          return myPositions[right];
      }

      while (right - left > 1)
      {
        int middle = (right + left) >> 1;
        DocLineColumnRange range = myPositions[middle];

        if (prov.Contains(range, data))
          return range;

        if (prov.IsLeftTo(range.End, data))
        {
          left = middle;
          if (prov.IsRightTo(myPositions[left].Start, data))
            return null;
        }
        else
        {
          right = middle;
          if (prov.IsLeftTo(myPositions[right].End, data))
            return null;
        }
      }

      // Left & right are checked. Everything between them does not contain data.

      return null;
    }

    private DocLineColumnRange? FindRange(ICompareProvider prov, object data)
    {
      // Every non-empty array goes to the binary search; the linear path handles only an empty
      // one, returning null.
      if (myPositions.Length > USE_BINSEARCH)
        return FindRangeBinSearch(prov, data);

      return FindRangeLinear(prov, data);
    }

    private class LineComparerProvider : ICompareProvider
    {
      /// <summary>
      /// Compares by line only, so columns are ignored and a range touching the line on any column
      /// matches.
      /// </summary>
      public bool IsLeftTo(DocumentCoords range, object data)
      {
        return range.Line < (Int32<DocLine>)data;
      }

      public bool Contains(DocLineColumnRange range, object data)
      {
        return range.ContainsLine((Int32<DocLine>)data);
      }

      public bool IsRightTo(DocumentCoords range, object data)
      {
        return range.Line > (Int32<DocLine>)data;
      }
    }

    private class PositionComparerProvider : ICompareProvider
    {
      public bool IsLeftTo(DocumentCoords range, object data)
      {
        // Compares full line-and-column coordinates with the DocumentCoords ordering operators.
        return range < (DocumentCoords)data;
      }

      public bool Contains(DocLineColumnRange range, object data)
      {
        return range.Contains((DocumentCoords)data);
      }

      public bool IsRightTo(DocumentCoords range, object data)
      {
        return range > (DocumentCoords)data;
      }
    }

    private static readonly ICompareProvider ourLineComparer = new LineComparerProvider();
    private static readonly ICompareProvider ourPositionComparer = new PositionComparerProvider();

    public DocLineColumnRange? FindContainingRange(DocumentCoords pos)
    {
      return FindRange(ourPositionComparer, pos);
    }

    public DocLineColumnRange? FindContainingRangeByLine(Int32<DocLine> line)
    {
      return FindRange(ourLineComparer, line);
    }

    /// <inheritDoc />
    public void VisitAllColapserRegions(Action<DocLineColumnRange> @delegate)
    {
      foreach (DocLineColumnRange range in myPositions)
      {
        @delegate(range);
      }
    }

    /// <inheritDoc />
    public IList<DocLineColumnRange> SortedRanges
    {
      get { return myPositions; }
    }

    /// <inheritDoc />
    public void VisitColapsedRegionsBefore(DocumentCoords pos,
                                           Action<DocLineColumnRange> before,
                                           Action<DocLineColumnRange> contining)
    {
      // Visits every range with no early exit. A range that starts strictly before pos (earlier
      // line, or same line and lower column) and also contains it gets both callbacks.
      foreach (DocLineColumnRange range in myPositions)
      {
        if (range.Start.Line < pos.Line ||
          (range.Start.Line == pos.Line && range.Start.Column < pos.Column))
          before(range);
        if (range.Contains(pos))
          contining(range);
      }
    }
  }
}
