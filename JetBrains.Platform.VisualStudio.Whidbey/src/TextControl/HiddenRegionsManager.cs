/*
 * Reads the hidden-region state of the Visual Studio text buffer behind a text control and turns
 * the regions into document line/column ranges. Each query builds a range, converts it into a
 * TextSpan and asks the buffer's hidden-text session to enumerate regions over it. Each region
 * that passes the validity and state checks is inserted into a list ordered by start.
 * Whole-document queries wrap that list in a position hash. The two safe-position lookups return
 * the first listed region that covers the requested line or point. A failing step yields an empty
 * or partial list rather than an error.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.Interop.WinApi;
using JetBrains.TextControl;
using JetBrains.UI.RichText;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.VsIntegration.Interop.Shim;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.TextControl;
using Microsoft.VisualStudio.TextManager.Interop;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;
using IVsTextBuffer = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer;

namespace JetBrains.VsIntegration.Whidbey.TextControl
{
  internal class HiddenRegionsManager
  {
    private readonly VsTextControlWhidbey myTextControl;
    [NotNull] private readonly IVsHiddenTextManager myHiddenTextManager;

    internal HiddenRegionsManager([NotNull] VsTextControlWhidbey textControl,
                                  IVsHiddenTextManager vsHiddenTextManager)
    {
      // Only the text control is checked here; every query goes through it to reach the view and
      // its buffer.
      if (textControl == null)
        throw new ArgumentNullException("textControl");

      myTextControl = textControl;
      myHiddenTextManager = vsHiddenTextManager;
    }


    public IVisualPositionRangesHash GetAllCollapsedRegionsHash()
    {
      return new VisualPositionRangesHash(GetAllCollapsedRegions());
    }

    public DocLineColumnRange? GetRegionSafePosition(Int32<DocLine> line)
    {
      Int32<DocColumn> length = GetTextLines().GetLengthOfLine(line);

      List<DocLineColumnRange?> regions = GetSafeCollapsedRegions(new DocLineColumnRange(
                                                                    new DocumentCoords(line, Int32<DocColumn>.O),
                                                                    new DocumentCoords(line,
                                                                                       length > Int32<DocColumn>.O
                                                                                         ? length.Minus1()
                                                                                         : Int32<DocColumn>.O)));
      // The enumeration can return regions that merely overlap the probe, so only one containing
      // the line is returned; null means the line lies in no listed region.
      foreach (DocLineColumnRange? region in regions)
      {
        if (region != null)
          if (region.Value.ContainsLine(line))
            return region;
      }
      return null;
    }

    public DocLineColumnRange? GetRegionSafePosition(DocumentCoords pos)
    {
      List<DocLineColumnRange?> regions = GetSafeCollapsedRegions(new DocLineColumnRange(pos, pos));
      // A zero-width probe at the point finds overlapping regions; the first that actually
      // contains the point wins, otherwise null.
      foreach (DocLineColumnRange? region in regions)
      {
        if (region != null)
          if (region.Value.Contains(pos))
            return region;
      }
      return null;
    }


    public IVisualPositionRangesHash GetVisibleCollapsedRegionsHash()
    {
      //NOTE: we can't check visibility within the region manager cause we don't have
      // visible range info. It's up to control to filter these ranges
      return GetAllCollapsedRegionsHash();
    }

    /// <summary>
    /// Walks backwards from the tail so ranges arriving in ascending start order are appended in
    /// one step; a range whose start equals an existing one goes after it. If no earlier start is
    /// found the range is inserted at the front.
    /// </summary>
    private static void AddVisualPositionRangeSorted(List<DocLineColumnRange?> list, DocLineColumnRange range)
    {
      // NOTE: this code assumes that ranges are sorted and presumably does
      // quicker insertion.

      for (int i = list.Count - 1; i >= 0; i--)
      {
        // Null slots are skipped, so the scan compares only against real ranges.
        if (list[i] != null)
        {
          if (list[i].Value.Start < range.Start)
          {
            list.Insert(i + 1, range);
            return;
          }
        }
      }
      list.Insert(0, range);
    }

    private List<DocLineColumnRange?> GetAllCollapsedRegions()
    {
      var positions = new List<DocLineColumnRange?>();

      myTextControl.AssertIsVsAlive();
      IVsTextView vsView = myTextControl.VsTextView;
      IVsTextBuffer textBuffer = vsView.GetBuffer();
      int textSize = textBuffer.GetSize();
      // An empty buffer has no last position to convert, so it yields an empty list instead of a
      // range ending at offset -1.
      if (textSize >= 1)
      {
        myTextControl.AssertIsVsAlive();
        // The end is the line/column of the final character, so a 120-character buffer is queried
        // from the document start to the coordinates of offset 119.
        DocumentCoords last = myTextControl.VsTextView.GetBuffer().GetLineIndexOfPosition(textSize - 1);
        GetCollapsedRegionsInternal(positions, new DocLineColumnRange(default(DocumentCoords), last));
      }
      return positions;
    }

    private void GetCollapsedRegionsInternal(List<DocLineColumnRange?> positions, DocLineColumnRange range)
    {
      // Without a session (no buffer, a failed call or a null result) the list is left as it was.
      IVsHiddenTextSession mgrSession = GetHiddenTextSession();

      if (mgrSession == null)
        return;

      IVsEnumHiddenRegions enumHidden;

      var span = new TextSpan();
      span.iStartIndex = (int) range.Start.Column;
      span.iStartLine = (int) range.Start.Line;
      span.iEndIndex = (int) range.End.Column;
      span.iEndLine = (int) range.End.Line;

      // Each COM step that reports failure ends the walk quietly, returning whatever the list
      // already holds.
      if (!mgrSession.EnumHiddenRegions(
             260u,
             IntPtr.Zero, new[] {span}, out enumHidden).SUCCEEDED())
        return;

      uint count;
      if (!enumHidden.GetCount(out count).SUCCEEDED())
        return;

      if (count == 0)
        return;

      uint fetched;
      // The array is sized from the reported count, and only the first fetched entries are read,
      // which may be fewer.
      var regions = new IVsHiddenRegion[count];

      if (!enumHidden.Next(count, regions, out fetched).SUCCEEDED())
        return;

      for (int i = 0; i < fetched; i++)
      {
        IVsHiddenRegion region = regions[i];
        // Only regions passing both the IsValid check and a state read of 0 become ranges; they go
        // through the sorted insertion, so the list stays ordered by start.
        if (region.IsValid() == 0)
        {
          uint state;
          if (region.GetState(out state).SUCCEEDED() && state == 0)
          {
            var regionSpans = new TextSpan[1];
            if (region.GetSpan(regionSpans).SUCCEEDED())
              AddVisualPositionRangeSorted(positions, new DocLineColumnRange(
                                                        new DocumentCoords(
                                                          (Int32<DocLine>)
                                                          regionSpans[0].iStartLine,
                                                          (Int32<DocColumn>)
                                                          regionSpans[0].iStartIndex),
                                                        new DocumentCoords(
                                                          (Int32<DocLine>)
                                                          regionSpans[0].iEndLine,
                                                          (Int32<DocColumn>)
                                                          regionSpans[0].iEndIndex)));
          }
        }
      }
    }

    private IVsHiddenTextSession GetHiddenTextSession()
    {
      IVsTextBuffer textBuffer = GetTextLines();
      // A null buffer means no session can be requested, so callers receive null and produce no
      // regions.
      if (textBuffer.IsNull)
        return null;

      IVsHiddenTextSession result;
      if (!myHiddenTextManager.GetHiddenTextSession(textBuffer, out result).SUCCEEDED())
        return null;

      if (result == null)
        return null;

      return result;
    }

    /// <summary>
    /// Unlike GetAllCollapsedRegions, this asks only about the given range and skips the
    /// buffer-size check.
    /// </summary>
    private List<DocLineColumnRange?> GetSafeCollapsedRegions(DocLineColumnRange forRange)
    {
      var positions = new List<DocLineColumnRange?>();
      GetCollapsedRegionsInternal(positions, forRange);
      return positions;
    }

    private IVsTextBuffer GetTextLines()
    {
      myTextControl.AssertIsVsAlive();
      // The VS side is asserted alive before the view is touched, as the other buffer accesses in
      // this class also do.
      return myTextControl.VsTextView.GetBuffer();
    }
  }
}
