/*
 * Lays out the rows of a text control and answers hit tests against that layout. Each row object
 * is mapped in a hashtable to a RowInfo holding its column start x values, width, top, baseline
 * and height, measured from per-character metrics supplied by the markup. Document and markup
 * changes re-lay a block of rows. When the block's total height changes, every later row is
 * shifted by the difference and the text height is adjusted, so tops stay cumulative from zero.
 * Row and column lookups are binary searches over the stored tops and column starts.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Markup;
using JetBrains.TextControl.Graphics;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;


namespace JetBrains.TextControl.Impl
{
  internal class TextControlCanvas : ITextControlCanvas, IDocumentModelChangeListener
  {
    private readonly TextControlDocumentModelImpl myDocumentModel;
    
    private readonly Hashtable myEmbeddedObjectsToPosition;
    private readonly Hashtable myEmbeddedObjectsToSize;
    /// <summary>
    /// Total height of all rows; a full layout sets it and each incremental layout adds its height
    /// delta.
    /// </summary>
    private Height myTextHeight;

    /// <summary>
    /// Every query casts the lookup result directly, so a row must have been laid out before it is
    /// queried.
    /// </summary>
    private readonly Hashtable myRowToRowInfo;
    private Width myCachedTextWidth = Width.ZERO;
    /// <summary>
    /// Cleared whenever a laid-out row is new or changed width, so GetExtentWidth rescans only when
    /// needed.
    /// </summary>
    private bool myIsCachedTextWidthValid;

    private static readonly Width MAX_WIDTH   = new Width(1000000.0F);
    private static readonly Height MAX_HEIGHT = new Height(1000000.0F);

    //----------------------------------------------------------------- constructor ---

    public TextControlCanvas(TextControlDocumentModelImpl documentModel)
    {
      myDocumentModel = documentModel;
      myRowToRowInfo = new Hashtable();
      myEmbeddedObjectsToPosition = new Hashtable();
      myEmbeddedObjectsToSize = new Hashtable();
      // Lays out every row so queries work right after construction; this reads the row count and
      // markup through the document model, so those must already exist.
      Invalidate();
    }

    public void BeforeDocumentChange(DocumentChange args)
    {
    }

    public void OnDocumentChange(DocumentChange change, RowModelChangeInfo args)
    {
      UpdateRowsByRowModelChange(ref args);
    }

    /// <summary>
    /// Re-lays the rows a change added, starting at the bottom of the row just before them. The
    /// summed height of the removed rows is passed as the old height, so later rows are shifted by
    /// the difference. Removed rows are read from the map before being dropped, so they must still
    /// have a RowInfo.
    /// </summary>
    void UpdateRowsByRowModelChange(ref RowModelChangeInfo args)
    {
      Height removedRowsHeight = Height.ZERO;
      for (int i = 0; i < args.myRemovedRows.Length; i++)
      {
        RowImpl removedRow = args.myRemovedRows[i];
        removedRowsHeight += ((RowInfo) myRowToRowInfo[removedRow]).height;
        myRowToRowInfo.Remove(removedRow);
      }

      Y startY;
      Int32<TextControlLine> startRowIndex = args.myFirstAddedRow;
      Int32<TextControlLine> endRowIndex = args.myLastAddedRow;
      // Row startRowIndex - 1 was untouched by the change, so its stored top plus height marks
      // where the new rows begin.
      if (startRowIndex > Int32<TextControlLine>.O)
      {
        RowInfo lastUnchangeRowInfo =
          (RowInfo) myRowToRowInfo[myDocumentModel.GetRow((int) (startRowIndex - Int32<TextControlLine>.I))];
        startY = lastUnchangeRowInfo.top + lastUnchangeRowInfo.height;
      }
      else
      {
        startY = Y.Zero;
      }
      UpdateRowsImpl(startY, (int) startRowIndex, (int) endRowIndex + 1, true, removedRowsHeight, ref args.canvasUpdateArgs);
    }

    /// <summary>
    /// Returns -1 above the text or when there are no rows, and the row count at or below the
    /// bottom, so callers can tell the two sides apart.
    /// </summary>
    public Int32<TextControlLine> GetRowContaining(Y y)
    {
      Int32<TextControlLine> first = Int32<TextControlLine>.O;
      Int32<TextControlLine> last = (Int32<TextControlLine>)(myDocumentModel.GetRowCount() - 1);
      if (first > last) return (Int32<TextControlLine>) (-1);

      if (y < Y.Zero) return (Int32<TextControlLine>)(-1);
      if (y >= Y.Zero + GetExtentHeight()) return (Int32<TextControlLine>) (myDocumentModel.GetRowCount());

      // Binary search keeping the top of first at or above y: with tops 0, 10, 20, 30 and y = 25
      // it narrows to first = 2, last = 3, and since row 3 starts at 30 >= 25, row 2 is returned.
      while (true)
      {
        if (first == last) break;

        if (first + (Int32<TextControlLine>)1 == last)
        {
          Y row = ((RowInfo) myRowToRowInfo[myDocumentModel.GetRow((int) last)]).top;
          if (row >= y)
          {
            return first;
          }
          else
          {
            return last;
          }
        }

        Int32<TextControlLine> middle = (first + last)/(Int32<TextControlLine>) (2);
        Y rowY = ((RowInfo) myRowToRowInfo[myDocumentModel.GetRow((int) middle)]).top;
        if (y == rowY)
        {
          return middle;
        }
        if (y < rowY)
        {
          last = middle;
          continue;
        }
        first = middle;
      }

      return first;
    }

    /// <summary>
    /// Yields a half-open range [first, firstNoncovered): first is clamped to 0, and the row under
    /// the bottom edge is included by adding one unless the lookup fell outside the rows, in which
    /// case its -1 or row count is used as is.
    /// </summary>
    public void GetRowsInBounds(Rect bounds, out Int32<TextControlLine> first, out Int32<TextControlLine> firstNoncovered)
    {
      Y top = bounds.Top;
      Y bottom = bounds.Bottom;
      first = GetRowContaining(top);
      Int32<TextControlLine> last = GetRowContaining(bottom);
      if (first < Int32<TextControlLine>.O) first = Int32<TextControlLine>.O;
      Int32<TextControlLine> count = (Int32<TextControlLine>)myDocumentModel.GetRowCount();
      if (last >= Int32<TextControlLine>.O && last < count)
      {
        firstNoncovered = last + Int32<TextControlLine>.I;
      }
      else
      {
        firstNoncovered = last;
      }
    }

    public Int32<TextControlColumn> GetColumnContaining(IRow compositeRow, X x)
    {
      RowInfo rowInfo = (RowInfo) myRowToRowInfo[compositeRow];
      return GetIndexOfColumnContaining(rowInfo, x);
    }

    /// <summary>
    /// Left of zero gives -1. At or past the row width it gives the end-of-line column, or in
    /// virtual space that column plus whole space widths beyond it: 10 columns, width 80, space 8
    /// and x = 100 give 10 + 20/8 = 12. Otherwise a binary search finds the last column starting
    /// below x.
    /// </summary>
    Int32<TextControlColumn> GetIndexOfColumnContaining(RowInfo rowInfo, X x)
    {
      int first = 0;
      X[] myColumnX = rowInfo.myColumnX;
      int last = myColumnX.Length;

      if (x < X.Zero) return (Int32<TextControlColumn>) (-1);

      if (x >= X.Zero + rowInfo.width)
      {
        if (myDocumentModel.IsVirtualSpace)
        {
          Width beyoundEOL = x - X.Zero - rowInfo.width;
          return (Int32<TextControlColumn>) (last + beyoundEOL/rowInfo.spaceWidthBeyoundEOL);
        }
        return (Int32<TextControlColumn>) last;
      }

      last = last - 1;
      if (first > last)
        return (Int32<TextControlColumn>) (-1);
      while (true)
      {
        if (first == last)
        {
          return (Int32<TextControlColumn>) first;
        }

        if (first + 1 == last)
        {
          X lastX = myColumnX[last];
          return (Int32<TextControlColumn>) (lastX >= x ? first : last);
        }

        int middle = (first + last)/2;
        X middleX = myColumnX[middle];
        if (x == middleX)
        {
          return (Int32<TextControlColumn>) middle;
        }
        if (x < middleX)
        {
          last = middle;
          continue;
        }

        first = middle;
      }
    }

    public void GetColumnsInBounds(Rect bounds, IRow row, out Int32<TextControlColumn> first, out Int32<TextControlColumn> firstNoncovered)
    {
      RowInfo rowInfo = (RowInfo) myRowToRowInfo[row];
      X left = bounds.Left;
      X right = bounds.Right;
      first = GetIndexOfColumnContaining(rowInfo, left);
      if (first < Int32<TextControlColumn>.O) first = Int32<TextControlColumn>.O;
      Int32<TextControlColumn> last = GetIndexOfColumnContaining(rowInfo, right);
      Int32<TextControlColumn> count = (Int32<TextControlColumn>)rowInfo.myColumnX.Length;
      if (last >= Int32<TextControlColumn>.O && last < count)
      {
        firstNoncovered = last + Int32<TextControlColumn>.I;
      }
      else
      {
        firstNoncovered = last;
      }
    }

    public Y GetRowY(IRow row)
    {
      return ((RowInfo) myRowToRowInfo[row]).top;
    }

    public Y GetRowBaseline(IRow compositeRow)
    {
      return ((RowInfo) myRowToRowInfo[compositeRow]).baseline;
    }

    public Height GetRowHeight(IRow compositeRow)
    {
      return ((RowInfo) myRowToRowInfo[compositeRow]).height;
    }

    /// <summary>
    /// Inverse of the column lookup: past the end of line a column maps to the row width, and in
    /// virtual space gains one space width per extra column, so column 12 of the row above lies at
    /// 96.
    /// </summary>
    public X GetColumnX(IRow compositeRow, Int32<TextControlColumn> column)
    {
      RowInfo rowInfo = (RowInfo) myRowToRowInfo[compositeRow];
      X[] colX = rowInfo.myColumnX;
      if (column < Int32<TextControlColumn>.O) return X.Zero;
      if (myDocumentModel.IsVirtualSpace)
      {
        if (column >= (Int32<TextControlColumn>) colX.Length)
        {
          return X.Zero + rowInfo.width + rowInfo.spaceWidthBeyoundEOL*((int) column - colX.Length);
        }
      }
      else
      {
        if (column >= (Int32<TextControlColumn>) colX.Length)
        {
          return X.Zero + rowInfo.width;
        }
      }
      return colX[(int) column];
    }

    public Height GetExtentHeight()
    {
      return myTextHeight;
    }

    public Width GetExtentWidth()
    {
      if (!myIsCachedTextWidthValid)
      {
        Width w = Width.ZERO;
        int rowCount = myDocumentModel.GetRowCount();

        for (int i = 0; i < rowCount; i++)
        {
          IRow row = myDocumentModel.GetRow(i);
          w = Width.Max(w, ((RowInfo) myRowToRowInfo[row]).width);
        }
        myCachedTextWidth = w;
        myIsCachedTextWidthValid = true;
      }
      return myCachedTextWidth;
    }

    public Width GetRowWidth(IRow row)
    {
      return ((RowInfo) myRowToRowInfo[row]).width;
    }

    //----------------------------------------------------------- other methods ---

    internal void Invalidate()
    {
      // With the map empty every row counts as new, which also clears the width cache; the args
      // are discarded because a full pass sets the height outright.
      myRowToRowInfo.Clear();
      CanvasUpdateArgs args = new CanvasUpdateArgs();
      UpdateRows(Int32<TextControlLine>.O, (Int32<TextControlLine>)myDocumentModel.GetRowCount(), false, Height.ZERO, ref args);
    }

    void UpdateRows(Int32<TextControlLine> startRow, Int32<TextControlLine> endRow, bool incermental, Height oldHeight, ref CanvasUpdateArgs args)
    {
      // The stored top of startRow is still valid, since only rows from startRow on are re-laid.
      Y startY = startRow == Int32<TextControlLine>.O
                   ? Y.Zero
                   : ((RowInfo) myRowToRowInfo[myDocumentModel.GetRow((int) startRow)]).top;

      UpdateRowsImpl(startY, (int) startRow, (int) endRow, incermental, oldHeight, ref args);
    }

    /// <summary>
    /// Lays out rows [startRow, endRow) from startY and reports in args which rows and area need
    /// repainting; oldHeight is the previous total height of those rows and is ignored by a full
    /// pass.
    /// </summary>
    private void UpdateRowsImpl(Y startY, int startRow, int endRow, bool incermental, Height oldHeight, ref CanvasUpdateArgs args)
    {
      Y y = startY;
      int rowCount = myDocumentModel.GetRowCount();
      for (int i = startRow; i < endRow; i++)
      {
        RowImpl row = (RowImpl) myDocumentModel.GetRow(i);
        RowInfo oldInfo = (RowInfo) myRowToRowInfo[row];
        // One slot per column up to the end of line; CalculateHeightsAndWidths fills the slots and
        // returns the end x.
        RowInfo rowInfo = new RowInfo(row.GetEOLColumnIndex());
        rowInfo.top = y;
        Height ascent;
        Height descent;
        X x;
        CalculateHeightsAndWidths(row, rowInfo, out ascent, out descent, out x);
        rowInfo.width = x - X.Zero;
        if (oldInfo == null || oldInfo.width != rowInfo.width) myIsCachedTextWidthValid = false;

        Y baseline = y + ascent;
        rowInfo.baseline = baseline;

        myRowToRowInfo[row] = rowInfo;

        Height height;
        // An empty row has no characters to measure, so it takes the line height of the character
        // at its start offset instead of zero.
        if (row.GetEOLColumnIndex() == Int32<TextControlColumn>.O)
        {
          height = myDocumentModel.Markup.GetCharacterAscent(row.StartOffset) +
                   myDocumentModel.Markup.GetCharacterDescent(row.StartOffset);
        }
        else
        {
          height = ascent + descent;
        }
        rowInfo.height = height;
        y += height;
      }
      Height resultHeight = y - startY;
      if (!incermental)
      {
        myTextHeight = resultHeight;
        args.firstRowChangedOnCanvas = 0;
        args.firstRowUnchagedOnCanvas = rowCount;
        args.invalidRect = new Rect(X.Zero, Y.Zero, MAX_WIDTH, MAX_HEIGHT);
      }
      else if (resultHeight != oldHeight)
      {
        // With an old height of 30 and a new one of 45, delta is 15: every row from endRow on
        // moves down 15 and everything from startY down is repainted.
        Height delta = resultHeight - oldHeight;
        myTextHeight += delta;
        args.firstRowChangedOnCanvas = startRow;
        args.firstRowUnchagedOnCanvas = rowCount;
        args.invalidRect = new Rect(X.Zero, startY, MAX_WIDTH, MAX_HEIGHT);

        for (int i = endRow; i < rowCount; i++)
        {
          IRow row = myDocumentModel.GetRow(i);
          RowInfo rowInfo = (RowInfo) myRowToRowInfo[row];
          rowInfo.baseline += delta;
          rowInfo.top += delta;
        }
      }
      else
      {
        // Same height, so later rows stay put and only the re-laid block is repainted.
        args.firstRowChangedOnCanvas = startRow;
        args.firstRowUnchagedOnCanvas = endRow;
        args.invalidRect = new Rect(X.Zero, startY, MAX_WIDTH, resultHeight);
      }
    }

    /// <summary>
    /// Stores each column's start x before advancing; only document characters advance x and raise
    /// ascent and descent to their largest values, other column types get a start x but no width.
    /// </summary>
    void CalculateHeightsAndWidths(IRow row, RowInfo info, out Height ascent, out Height descent, out X x)
    {
      Height fontAscent = Height.ZERO, fontDescent = Height.ZERO;
      ascent = Height.ZERO;
      descent = Height.ZERO;
      Int32<TextControlColumn> count = row.GetEOLColumnIndex();
      x = X.Zero;
      TextControlMarkup markup = myDocumentModel.Markup;
      for (Int32<TextControlColumn> index = Int32<TextControlColumn>.O; index < count; index++)
      {
        Column column = row.GetColumn(index);
        info.myColumnX[(int) index] = x;
        ColumnType type = column.Type;
        if (ColumnType.DOCUMENT_CHAR == type)
        {
          char c = myDocumentModel.Document.Buffer[column.Offset];
          Height charAscent = markup.GetCharacterAscent(column.Offset);
          Height charDescent = markup.GetCharacterDescent(column.Offset);
          ascent = Height.Max(ascent, charAscent);
          descent = Height.Max(descent, charDescent);
          if (c != '\t')
          {
            x = x + markup.GetCharacterWidth(column.Offset, c);
          }
          else
          {
            // Jumps to the next multiple of the tab stop: with a stop of 32, x = 40 gives 64 and x
            // = 64 gives 96, so a tab already on a stop moves a full stop.
            int n = (x - X.Zero)/TabStop();
            x = X.Zero + TabStop()*(n + 1);
          }
        }
      }

      if (myDocumentModel.IsVirtualSpace)
      {
        info.spaceWidthBeyoundEOL = markup.GetCharacterWidth(row.EndOffset, ' ');
      }

      Height emAscent = fontAscent - ascent;
      Height emDescent = fontDescent - descent;
      ascent = Height.Max(ascent, emDescent);
      descent = Height.Max(descent, emAscent);
    }

    /// <summary>
    /// Layout of one row; top and baseline are absolute canvas coordinates.
    /// </summary>
    class RowInfo
    {
      public X[] myColumnX;
      public Width width;
      public Width spaceWidthBeyoundEOL;
      public Y baseline;
      public Y top;
      public Height height;

      public RowInfo(Int32<TextControlColumn> nColumns)
      {
        myColumnX = new X[(int) nColumns];
      }
    }

    public void Update(ref CanvasUpdateArgs args, IEnumerable<IHighlighter> highlighters)
    {
      TextRange range = args.textRange;
      // Only font-defining highlighters can change character metrics; with no highlighters this is
      // false and nothing is re-laid.
      bool isCanvasChanged = highlighters.Any(highlighter => IsPositionChanging(highlighter.Attributes));
      if (isCanvasChanged)
        UpdateByMarkupChangeInRange(range, ref args);
      else
      {
        Int32<TextControlLine> startRow;
        Int32<TextControlLine> endRow;
        GetRowsForRange(range, out startRow, out endRow);

        // invalid row start always exist, but endRow may be greater than rows count.
        RowInfo startRowInfo = (RowInfo)myRowToRowInfo[myDocumentModel.GetRow((int)startRow)];
        Y topRowY = startRowInfo.top;
        Y bottomRowY;
        if (endRow < (Int32<TextControlLine>)myDocumentModel.GetRowCount())
        {
          RowInfo endRowInfo = (RowInfo)myRowToRowInfo[myDocumentModel.GetRow((int)endRow)];
          bottomRowY = endRowInfo.top;
        }
        else
        {
          bottomRowY = Y.Zero + GetExtentHeight();
        }

        // Layout is unchanged, so only the band from the first row's top to the top of the row
        // after the range, or the text bottom, is repainted.
        args.invalidRect = new Rect(X.Zero, topRowY, MAX_WIDTH, bottomRowY - topRowY);
      }
    }

    private bool IsPositionChanging(HighlighterAttributes attributes)
    {
      return attributes.IsFontDefined();
    }

    /// <summary>
    /// The current heights of the rows in the range become the old height, so later rows shift by
    /// exactly the change.
    /// </summary>
    private void UpdateByMarkupChangeInRange(TextRange range, ref CanvasUpdateArgs args)
    {
      Int32<TextControlLine> endRow;
      Int32<TextControlLine> startRow;
      GetRowsForRange(range, out startRow, out endRow);

      Height fullHeight = Height.ZERO;
      for (Int32<TextControlLine> r = startRow; r < endRow; r++)
      {
        IRow row = myDocumentModel.GetRow((int) r);
        RowInfo info = (RowInfo)myRowToRowInfo[row];
        fullHeight += info.height;
      }

      UpdateRows(startRow, endRow, true, fullHeight, ref args);
    }

    private void GetRowsForRange(TextRange range, out Int32<TextControlLine> startRow, out Int32<TextControlLine> endRow)
    {
      startRow = myDocumentModel.RowModel.GetRowIndex(range.StartOffset);

      // include line with start of the range point and don't include line with end of the range point.
      endRow = myDocumentModel.RowModel.GetRowIndex(range.EndOffset) + Int32<TextControlLine>.I;
    }

    Width TabStop()
    {
      int tabSize = myDocumentModel.TextControl.TabSize;
      // Default space width times tab size: a space of 8 with tab size 4 gives 32.
      return myDocumentModel.Markup.GetDefaultSpace()*tabSize;
    }
  }
}
