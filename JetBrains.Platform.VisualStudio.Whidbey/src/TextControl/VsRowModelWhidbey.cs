/*
 * A row model over the document, with one VsRow per index in [0, row count). The count is read
 * from myMruRowCount. Each VsRow reports fixed values: zero columns, zero offsets and columns with
 * no virtual space.
 */
using System;
using JetBrains.Annotations;
using JetBrains.TextControl;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;

namespace JetBrains.VsIntegration.Whidbey.TextControl {
  /// <summary>
  /// GetRow builds a new VsRow on each call, so rows compare by value through Equals rather than by
  /// reference.
  /// </summary>
  internal class VsRowModelWhidbey : IRowModel {
    #region Nested type: VsRow

    internal class VsRow : IRow {
      #region Fields

      private readonly Int32<TextControlLine> myIndex;
      private Int32<TextControlColumn> myMruLengthOfLine;
      private int myMruPositionOfLine;
      private readonly VsTextControlWhidbey myTextControl;
      [CanBeNull] private readonly JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer myTextLines;

      #endregion

      public VsRow([NotNull] VsTextControlWhidbey textControl, Int32<TextControlLine> index) {
        if (textControl == null) throw new ArgumentNullException("textControl");

        myTextControl = textControl;
        myIndex = index;

        // Can hold null; WithTextLines checks for that case.
        myTextLines = myTextControl.VsDocument.TryGetVsTextStream();

        GetColumnCount();
        _ = StartOffset;
      }

      /// <summary>
      /// Calls FNoLines when there is no buffer or the control's view is dead; otherwise it passes
      /// the buffer to FWithLines.
      /// </summary>
      private T WithTextLines<T>(Func<JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextBuffer, T> FWithLines,
                                 Func<T> FNoLines) {
        if (!myTextLines.IsNotNull || myTextControl.IsVsDead)
          return FNoLines();

        return FWithLines(myTextLines);
      }

      #region IRow Members

      /// <summary>
      /// Two rows are equal when they belong to the same text control and have the same line index.
      /// </summary>
      public override bool Equals(object obj)
      {
          VsRow vsRow = obj as VsRow;
          return vsRow != null && (myTextControl.Equals(vsRow.myTextControl) && myIndex == vsRow.myIndex);
      }

      public override int GetHashCode() {
        // For example, a control hash of 10 with index 3 gives 10*29+3 = 293.
        return myTextControl.GetHashCode()*29 + (int) myIndex;
      }

      public Column GetColumn(Int32<TextControlColumn> column) {
        return new Column(VirtualSpaceType.None);
      }

      public Int32<TextControlColumn> GetColumnByOffset(int documentOffset) {
        return Int32<TextControlColumn>.O;
      }

      public Int32<TextControlColumn> GetColumnCount() {
        return Int32<TextControlColumn>.O;
      }

      public ColumnType GetColumnType(Int32<TextControlColumn> column) {
        return GetColumn(column).Type;
      }

      public int GetDocumentOffset(Int32<TextControlColumn> column) {
        return 0;
      }

      public Int32<TextControlColumn> GetEOLColumnIndex() {
        return GetColumnCount();
      }

      public int EndOffset {
        // With StartOffset 0 and a column count of 0, EndOffset is 0.
        get { return StartOffset + (int) GetColumnCount(); }
      }

      public Int32<TextControlLine> Index {
        get { return myIndex; }
      }

      public int StartOffset {
        get {
          return 0;
        }
      }

      #endregion
    }

    #endregion

    #region Fields

    private Int32<TextControlLine> myMruRowCount;
    private readonly VsTextControlWhidbey myTextControl;

    #endregion

    public VsRowModelWhidbey(VsTextControlWhidbey textControl) {
      myTextControl = textControl;
    }

    #region IRowModel Members

    public Column GetColumn(TextControlLineColumn visualPosition) {
      IRow row = GetRow(visualPosition.Line);
      // A line outside the model yields a plain column with no virtual space instead of null.
      return row == null ? new Column(VirtualSpaceType.None) : row.GetColumn(visualPosition.Column);
    }

    public IRow GetRow(Int32<TextControlLine> index) {
      // Negative indices and indices at or past the row count return null; with a count of 0,
      // every index returns null.
      if (index < Int32<TextControlLine>.O || index >= GetRowCount())
        return null;

      return new VsRow(myTextControl, index);
    }

    public Int32<TextControlLine> GetRowCount() {
      return myMruRowCount;
    }

    public Int32<TextControlLine> GetRowIndex(int documentOffset) {
      return Int32<TextControlLine>.O;
    }

    #endregion
  }
}
