using System;
using System.Collections;
using JetBrains.DocumentModel;
using JetBrains.Util;
using JetBrains.Util.dataStructures;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Impl
{
  /// <summary>
  /// Splits the document text into rows at '\r' and '\n' and keeps them current by reparsing only
  /// the rows an edit touches.
  /// </summary>
  internal class TextControlRowModel : IRowModel, IDocumentModelChangeListener
  {
    private readonly TextControlDocumentModelImpl myDocumentModel;

    private readonly ArrayList myRows;

    internal TextControlRowModel(TextControlDocumentModelImpl documentModel)
    {
      myDocumentModel = documentModel;
      myRows = new ArrayList();

      Reparse(new TextRange(0, myDocumentModel.Document.GetTextLength()));
    }

    public int Length
    {
      get { return myRows.Count; }
    }

    public Int32<TextControlLine> GetRowCount()
    {
      return (Int32<TextControlLine>) Length;
    }

    public IRow GetRow(Int32<TextControlLine> index)
    {
      return this[(int) index];
    }

    /// <summary>
    /// Binary search over row start offsets. An empty model returns -1. An offset past the last
    /// row's start maps to the last row.
    /// </summary>
    public Int32<TextControlLine> GetRowIndex(int documentOffset)
    {
      int first = 0;
      int last = myRows.Count - 1;
      if (first > last)
        return (Int32<TextControlLine>) (-1);

      while (true)
      {
        // Invariant holds: first <= last
        if (first == last)
          return (Int32<TextControlLine>) first;

        if (first == (last - 1)) // Last == first + 1
        {
          // Special case here - last row can be an empty one - if stands right after \n or \r
          // In this case insert position should be appended to the previous line - so
          // we return 'first' (previous to last) index
          int offsetLast = ((IRow) myRows[last]).StartOffset;
          // An offset equal to the last row's start belongs to that row. Anything smaller falls
          // back to the previous row.
          return (Int32<TextControlLine>) ((documentOffset >= offsetLast) ? last : first);
        }

        int check = (first + last)/2;
        int offset = ((IRow) myRows[check]).StartOffset;

        if (offset == documentOffset)
          return (Int32<TextControlLine>) check;

        // condition: first < (mod) <= last
        if (offset < documentOffset)
          first = check;
        else
          last = check;
      }
    }

    public IRow this[int index]
    {
      get { return (IRow) myRows[index]; }
    }

    public void BeforeDocumentChange(DocumentChange args)
    {
    }

    public void OnDocumentChange(DocumentChange change, RowModelChangeInfo args)
    {
      OnDataChange(args);
    }

    /// <summary>
    /// Removes the rows the edit touched, reparses their text from the edited document and shifts
    /// the rows after them. args receives the removed rows and the added index range.
    /// </summary>
    private void OnDataChange(RowModelChangeInfo args)
    {
      TextRange changeRange = args.TextRange;
      int changedOffset = changeRange.StartOffset;

      int oldSegmentLength = args.OldLength;
      int newSegmentLength = args.TextRange.Length;

      RowParsingState firstRowParseState = new RowParsingState();

      // Initialize current row count to referencing first row in a segment
      // By default it's the same as a structure default initializer (invariant was
      // not changed !)

      // Seek the line, which is either the first one changed, or the first line
      // which contains first changed character
      int numLines = myRows.Count;
      // We can afford to add more tester, which asures we are on the valid line
      while ((int) firstRowParseState.myCurrentRowIndex < myRows.Count) // Don't forget current row index can extend boundaries
      {
        // Stops on the last row so the index never passes the row count.
        if ((int) firstRowParseState.myCurrentRowIndex + 1 >= numLines)
          break;

        // Line next to current one, which we stay on
        IRow nextLine = (IRow) myRows[(int) firstRowParseState.myCurrentRowIndex + 1];
        // A row starting exactly at the changed offset is not passed, so the edit reparses from
        // the row before it. This picks up a line break just removed or inserted there.
        if (nextLine.StartOffset >= changedOffset)
          break; // This is it

        ++firstRowParseState.myCurrentRowIndex;
      }

      // Save first row index for later use
      Int32<TextControlLine> firstRowIndex = firstRowParseState.myCurrentRowIndex;
      // At least one row past the first is always covered, so a change at a row's end also
      // reparses the following row.
      Int32<TextControlLine> lastRowIndex = firstRowIndex + Int32<TextControlLine>.I;
      int oldSegmentEnd = changedOffset + oldSegmentLength;
      // The newSegmentEnd is not used at all - because it should match
      // previous changes to the document model, so lets seek lines to update

      // New segment content end will help us to seek lines, which will be updated
      for (; (int) lastRowIndex < myRows.Count; ++lastRowIndex)
      {
        IRow lastRow = (IRow) myRows[(int) lastRowIndex];
        // Rows starting at or before the old segment end are replaced, and so is the first row
        // starting past it.
        if (lastRow.StartOffset > oldSegmentEnd)
          break;
      }

      // One more row is taken so the line break before the first kept row is reparsed as well,
      // since the edit may have joined it with the break before it.
      if ((int) lastRowIndex < myRows.Count)
        ++lastRowIndex;

      // Now we have good estimation of the range to be updated

      // Reparse this range only
      int newToOldDiff = newSegmentLength - oldSegmentLength;

      // Set defaults (Read, if you've made changes to the document
      // model - you are out of date, and there will be AE's here)
      firstRowParseState.myCurrentRowIndex = firstRowIndex;
      // The row starts are still the old ones, so the start offset is read before any row is
      // removed. Past the last row, the new length minus the length change gives the old text
      // length.
      firstRowParseState.myDocumentOffset = ((int) firstRowIndex >= myRows.Count)
        ? myDocumentModel.Document.GetTextLength() - newToOldDiff
        : GetReparseStartForRow(firstRowIndex);

      // Estimate the end of parsing range
      int reparseRangeEnd = (lastRowIndex >= (Int32<TextControlLine>) myRows.Count)
        ? myDocumentModel.Document.GetTextLength()
        : GetReparseStartForRow(lastRowIndex) + newToOldDiff;

      TextRange oldRowsEditRange = new TextRange(firstRowParseState.myDocumentOffset, reparseRangeEnd);
      if (firstRowIndex < (Int32<TextControlLine>) myRows.Count)
      {
        args.myRemovedRows = new RowImpl[(int) (lastRowIndex - firstRowIndex)];
        for (Int32<TextControlLine> i = firstRowIndex; i < lastRowIndex; ++i)
        {
          // Always removes at firstRowIndex because each RemoveAt moves the next old row into that
          // slot.
          args.myRemovedRows[(int) (i - firstRowIndex)] = (RowImpl) myRows[(int) firstRowIndex];
          myRows.RemoveAt((int) firstRowIndex);
        }
      }
      else
        args.myRemovedRows = EmptyArray<RowImpl>.Instance;

      // Now reparse and insert
      Int32<TextControlLine> currIndex = firstRowIndex;
      while (true)
      {
        IRow row = ParseRow(oldRowsEditRange, ref firstRowParseState);
        if (row == null)
          break;

        myRows.Insert((int) currIndex, row);
        ++currIndex;
      }

      args.myFirstAddedRow = firstRowIndex;
      // If nothing was parsed, the last added row is one below the first.
      args.myLastAddedRow = currIndex - Int32<TextControlLine>.I;

      Int32<TextControlLine> nextIndex = currIndex;
      // Rows after the reparsed block move by the change in row count. Example: 3 rows removed and
      // 4 parsed gives a shift of +1.
      Int32<TextControlLine> rowIndexShift = nextIndex - lastRowIndex;
      // Last setp is to shift all offsets of remaining rows
      for (Int32<TextControlLine> i = nextIndex; i < (Int32<TextControlLine>) myRows.Count; ++i)
      {
        IRow remaining = (IRow) myRows[(int) i];
        RowImpl impl = remaining as RowImpl;
        if (impl != null)
        {
          // Only RowImpl rows are shifted. Any other IRow keeps its old offsets and index.
          impl.StartOffset += newToOldDiff;
          impl.EndOffset += newToOldDiff;
          // Shift row index as well
          impl.Index += rowIndexShift;
        }
      }
    }

    /// <summary>
    /// A row reparses from the end of the previous row, so the line break between them is included
    /// again. Row 0 starts at 0.
    /// </summary>
    private int GetReparseStartForRow(Int32<TextControlLine> rowIndex)
    {
      if (rowIndex == Int32<TextControlLine>.O)
        return 0;

      // The subtraction never goes below zero because row 0 returns early.
      return ((IRow) myRows[(int) (rowIndex - (Int32<TextControlLine>) 1)]).EndOffset; // End of previous row
    }

    /// <summary>
    /// Full parse. Empty text still yields one empty row, because the first ParseRow call never
    /// returns null.
    /// </summary>
    private void Reparse(TextRange changedRegion)
    {
      TextRange currentParse = changedRegion;
      myRows.Clear();
      RowParsingState passState = new RowParsingState();
      while (true)
      {
        IRow newRow = ParseRow(currentParse, ref passState);
        if (newRow == null)
          break; // Done with parsing

        myRows.Add(newRow);
      }
    }

    private struct RowParsingState
    {
      public int myDocumentOffset;                 // Document offset we are on
      public Int32<TextControlLine> myCurrentRowIndex; // Index of this row - used as enumerator for rows
    }

    /// <summary>
    /// Returns the next row, or null once the range is used up. The first row of a parse never
    /// skips a line break and is never null.
    /// </summary>
    private IRow ParseRow(TextRange range, ref RowParsingState state)
    {
      int regionEnd = range.EndOffset;

      if (state.myCurrentRowIndex > Int32<TextControlLine>.O)
      {
        // Skip newline, if any - we don't do this for the first line in 
        // new extremely long row parser model
        if (state.myDocumentOffset >= regionEnd)
          return null; // there is no more lines to parse
        // Skips the break that ends the previous row before reading this row.
        SkipEOL(ref state, myDocumentModel.Document, range);
      }

      ArrayList columns = new ArrayList();
      int rowStart = state.myDocumentOffset;
      bool columnStart = true;
      for (; ; )
      {
        IDocument document = myDocumentModel.Document;

        // A row without a break runs to the end of the range. The next call then returns null.
        if (state.myDocumentOffset >= regionEnd)
        {
          // Exit while if we depass the range, or there are no more lines to parse
          RowImpl result = new RowImpl(state.myCurrentRowIndex, columns, rowStart, state.myDocumentOffset, IsVirtualSpace);
          ++state.myCurrentRowIndex; // Next row index
          return result;
        }

        char chNext = document.Buffer[state.myDocumentOffset];
        if (chNext == '\r' || chNext == '\n')
        {
          RowImpl result = new RowImpl(state.myCurrentRowIndex, columns, rowStart, state.myDocumentOffset, IsVirtualSpace);
          ++state.myCurrentRowIndex; // Move to next row
          return result;
        }

        // Only one column is ever added per row, at offset 0, and only if the row has at least one
        // character.
        if (columnStart)
        {
          // New column starts
          columns.Add(state.myDocumentOffset - rowStart);
          columnStart = false;
        }
        ++state.myDocumentOffset;
      }
    }

    private bool IsVirtualSpace
    {
      get
      {
        return myDocumentModel.IsVirtualSpace;
      }
    }

    /// <summary>
    /// Treats "\r\n" and "\n\r" as one line break. Anything else, including a second identical
    /// break character, starts a new row.
    /// </summary>
    private static void SkipEOL(ref RowParsingState state, IDocument document, TextRange region)
    {
      char currentChar;
      if (state.myDocumentOffset == region.EndOffset)
        return; // No skip - EOL

      currentChar = document.Buffer[state.myDocumentOffset];
      switch (currentChar)
      {
        case '\n':  // \n can be followed by '\r' - check it
          ExpectChar('\r', document, ref state, region);
          break;

        case '\r':  // \r can be followed by '\n' - chec it
          ExpectChar('\n', document, ref state, region);
          break;
      }
    }

    /// <summary>
    /// Steps past the current break character and also consumes the expected partner if it lies
    /// inside the range.
    /// </summary>
    private static void ExpectChar(char expectedChar, IDocument document, ref RowParsingState state, TextRange range)
    {
      ++state.myDocumentOffset;
      if (state.myDocumentOffset < range.EndOffset)
      {
        // We can index document as range is within limits
        if (document.Buffer[state.myDocumentOffset] == expectedChar)
          ++state.myDocumentOffset;
      }
    }

    public Column GetColumn(TextControlLineColumn visualPosition)
    {
      return ((IRow) myRows[(int) visualPosition.Line]).GetColumn(visualPosition.Column);
    }
  }
}
