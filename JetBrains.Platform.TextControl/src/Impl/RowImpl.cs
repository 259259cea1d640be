/*
 * Maps between a display row's column numbers and document offsets. The constructor gets a list
 * whose int entries are row-relative offsets where a run of document text begins and whose other
 * entries take up columns with no text. From it the constructor precomputes each entry's starting
 * column and the end-of-line column. Column lookups binary-search those starting columns and add
 * the distance into the entry, while offset lookups scan for the last int entry before the offset.
 * Columns at or past the end-of-line column are virtual space.
 */
using System;
using System.Collections;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.TextControl.Impl
{
  internal class RowImpl : IRow
  {
    private readonly bool myIsVirtualSpace;

    [NotNull]
    [ItemCanBeNull]
    private readonly ArrayList myColumnData;

    [NotNull]
    private readonly int[] myColumnIndices;

    private readonly Int32<TextControlColumn> myEOLColumn;

    private int myStartOffset;
    private int myEndOffset;

    public RowImpl([NotNull] Int32<TextControlLine> index,
                   [NotNull] [ItemCanBeNull] ArrayList columns,
                   int startOffset, int endOffset,
                   bool isVirtualSpace)
    {
      Index = index;
      myStartOffset = startOffset;
      myEndOffset = endOffset;
      myColumnData = columns;

      int n = myColumnData.Count;
      myColumnIndices = new int[n];
      var prevSpaceColumn = 0;
      var firstData = 0;
      // For entries [0, X, 5] on a row of length 10, the loop gives starting columns 0, 5 and 6.
      // Offsets 0..4 fill columns 0..4, X takes column 5, offsets 5..9 fill columns 6..10, and the
      // end of line is column 11.
      for (int i = 0; i < n; i++)
      {
        var entry = myColumnData[i];
        if (entry is int)
        {
          // After a text run, the next start grows by the offset distance. After a non-int entry
          // it grows by one, the single column that entry holds.
          firstData += prevSpaceColumn >= 0 ? (int) entry - prevSpaceColumn : 1;
          prevSpaceColumn = (int) entry;
        }
        else
        {
          // A non-int entry follows the previous int entry's run, which ends at the next int entry
          // or the row end; after another non-int entry it is one column further.
          if (i > 0 && prevSpaceColumn >= 0)
          {
            var runEnd = myEndOffset - myStartOffset;
            for (var j = i + 1; j < n; j++)
              if (myColumnData[j] is int) { runEnd = (int) myColumnData[j]; break; }
            firstData += runEnd - prevSpaceColumn;
          }
          else if (i > 0)
            firstData += 1;
          prevSpaceColumn = -1;
        }
        myColumnIndices[i] = firstData;
      }

      var length = myEndOffset - myStartOffset;
      // The end of line lies past the last entry: by the rest of the row length if that entry is
      // text, or by one column if it is not.
      myEOLColumn = (Int32<TextControlColumn>) (firstData + (prevSpaceColumn >= 0 ? length - prevSpaceColumn : 1));
      myIsVirtualSpace = isVirtualSpace;
    }

    #region IRowData implementation

    public Int32<TextControlLine> Index { get; set; }

    public Column GetColumn(Int32<TextControlColumn> columnIndex)
    {
      if (columnIndex == myEOLColumn)
        return new Column(VirtualSpaceType.EOL);

      if (columnIndex > myEOLColumn)
        return new Column(VirtualSpaceType.BEYOND_EOL);

      var dataIndex = FindDataIndex((int) columnIndex);
      var data = myColumnData[dataIndex];
      // A column landing on a non-int entry has no document character (GetDocumentOffset gives -1
      // there), so it is virtual space of a kind the row does not know.
      if (data is int)
        return new Column(myStartOffset + (int) data + (int) columnIndex - myColumnIndices[dataIndex]);
      return new Column(VirtualSpaceType.None);
    }

    private int FindDataIndex(int columnIndex)
    {
      var index = Array.BinarySearch(myColumnIndices, columnIndex);
      if (index >= 0)
        return index;
      // For a column that is not an exact start, BinarySearch returns the complement of the next
      // larger index, so this picks the entry starting just before the column. With starts [0, 5,
      // 6], column 7 gives entry 2.
      return (-index - 1) - 1;
    }

    public ColumnType GetColumnType(Int32<TextControlColumn> columnIndex)
    {
      if (columnIndex >= myEOLColumn)
        return ColumnType.VIRTUAL_SPACE;

      var dataIndex = FindDataIndex((int) columnIndex);
      var data = myColumnData[dataIndex];
      return ColumnType.DOCUMENT_CHAR;
    }

    public int GetDocumentOffset(Int32<TextControlColumn> columnIndex)
    {
      if (columnIndex >= myEOLColumn)
        return -1;

      var dataIndex = FindDataIndex((int) columnIndex);
      var data = myColumnData[dataIndex];
      if (data is int)
        return myStartOffset + (int) data + (int) columnIndex - myColumnIndices[dataIndex];
      return -1;
    }

    public int StartOffset
    {
      get { return myStartOffset; }
      // Setting the offsets does not recompute the starting columns or the end-of-line column
      // built in the constructor. Later offset lookups are relative to the new start.
      set { myStartOffset = value; }
    }

    public int EndOffset
    {
      get { return myEndOffset; }
      set { myEndOffset = value; }
    }

    public Int32<TextControlColumn> GetColumnCount()
    {
      if (myIsVirtualSpace)
        return Int32<TextControlColumn>.MaxValue;
      return GetEOLColumnIndex();
    }

    public Int32<TextControlColumn> GetEOLColumnIndex()
    {
      return myEOLColumn;
    }

    public Int32<TextControlColumn> GetColumnByOffset(int documentOffset)
    {
      if (documentOffset >= myEndOffset)
        return myEOLColumn;

      var rowOffset = documentOffset - myStartOffset;
      var index = FindOffsetIndex(rowOffset);
      if (index >= 0)
        return GetColumnNumber(index, rowOffset);

      // Turns the complement from FindOffsetIndex back into the last int entry below the offset.
      // With entries [0, X, 5], offset 7 selects entry 2 and gives column 6 + 2 = 8.
      var nearValue = (-index - 1) - 1;
      return GetColumnNumber(nearValue, rowOffset);
    }

    private int FindOffsetIndex(int rowOffset)
    {
      var near = -1;
      for (var i = 0; i < myColumnData.Count; i++)
      {
        var entry = myColumnData[i];
        if (!(entry is int))
          continue;
        if ((int) entry == rowOffset)
          return i;
        // Stopping at the first larger entry relies on the int entries being in ascending order.
        if ((int) entry > rowOffset)
          break;
        near = i;
      }
      return ~(near + 1);
    }

    private Int32<TextControlColumn> GetColumnNumber(int index, int rowOffset)
    {
      var entry = myColumnData[index];
      // A non-int entry adds no offset distance, so the result is its own starting column.
      var delta = entry is int ? rowOffset - (int) entry : 0;
      return (Int32<TextControlColumn>) (myColumnIndices[index] + delta);
    }

    #endregion
  }
}
