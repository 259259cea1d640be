/*
 * Implements caret movement, selection, clipboard and editing commands for a text control, each
 * one a public method tagged with its action and shortcut attributes. Caret moves go through
 * MoveCaret, which either moves the caret or, in ShiftMode, extends the selection's lead end, and
 * then scrolls to the target. Edits first require a writable document and then go through a
 * private UndoManager whose stack holds one undo closure per change. Up and Down share a
 * remembered horizontal position that the CaretMoved handler clears, so only consecutive vertical
 * moves keep it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.CommandProcessing;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Impl;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using TextRange = JetBrains.Util.TextRange;

namespace JetBrains.TextControl.Actions
{
  public class TextControlActions
  {
    /// <summary>
    /// Remembered horizontal canvas position for a run of Up/Down/PageUp/PageDown moves, so a caret
    /// passing over short lines returns to its original X on longer ones; X is only meaningful
    /// while IsStarted is true.
    /// </summary>
    internal struct UpDownMovementState
    {
      private X myX;
      private bool myIsStarted;
      public UpDownMovementState(bool isStarted)
      {
        myIsStarted = isStarted;
        myX = X.Zero;
      }

      public bool IsStarted
      {
        get { return myIsStarted; }
        set { myIsStarted = value; }
      }

      public X X
      {
        get { return myX; }
        set { myX = value; }
      }
    }

    /// <summary>
    /// Each action id is the prefix plus the action name, e.g. BACKSPACE_ACTION_ID is
    /// "TextControl.Backspace".
    /// </summary>
    public const string ACTION_PREFIX = "TextControl.";
    public const string SELECTION_SUFFIX = ".Selection";

    public const string BACKSPACE = "Backspace";
    public const string BACKSPACE_ACTION_ID = ACTION_PREFIX + BACKSPACE;

    public const string DELETE = "Delete";
    public const string DELETE_ACTION_ID = ACTION_PREFIX + DELETE;

    public const string ENTER = "Enter";
    public const string ENTER_ACTION_ID = ACTION_PREFIX + ENTER;

    public const string TAB = "Tab";
    public const string TAB_ACTION_ID = ACTION_PREFIX + TAB;

    public const string UP = "Up";
    public const string UP_ACTION_ID = ACTION_PREFIX + UP;

    public const string DOWN = "Down";
    public const string DOWN_ACTION_ID = ACTION_PREFIX + DOWN;

    public const string PAGE_UP = "PageUp";
    public const string PAGE_UP_ACTION_ID = ACTION_PREFIX + PAGE_UP;

    public const string PAGE_DOWN = "PageDown";
    public const string PAGE_DOWN_ACTION_ID = ACTION_PREFIX + PAGE_DOWN;

    public const string CUT = "Cut";
    public const string CUT_ACTION_ID = ACTION_PREFIX + CUT;

    public const string COPY = "Copy";
    public const string COPY_ACTION_ID = ACTION_PREFIX + COPY;

    public const string PASTE = "Paste";
    public const string PASTE_ACTION_ID = ACTION_PREFIX + PASTE;

    public const string UNDO = "Undo";
    public const string UNDO_ACTION_ID = ACTION_PREFIX + UNDO;

    public const string REDO = "Redo";
    public const string REDO_ACTION_ID = ACTION_PREFIX + REDO;

    public const string SELECT_ALL = "SelectAll";
    public const string SELECT_ALL_ACTION_ID = ACTION_PREFIX + SELECT_ALL;

    public const string LEFT = "Left";
    public const string LEFT_ACTION_ID = ACTION_PREFIX + LEFT;

    public const string RIGHT = "Right";
    public const string RIGHT_ACTION_ID = ACTION_PREFIX + RIGHT;

    public const string HOME = "Home";
    public const string HOME_ACTION_ID = ACTION_PREFIX + HOME;

    public const string END = "End";
    public const string END_ACTION_ID = ACTION_PREFIX + END;

    public const string DOCUMENT_HOME = "DocumentHome";
    public const string DOCUMENT_HOME_ACTION_ID = ACTION_PREFIX + DOCUMENT_HOME;

    public const string DOCUMENT_END = "DocumentEnd";
    public const string DOCUMENT_END_ACTION_ID = ACTION_PREFIX + DOCUMENT_END;

    public const string PREVIOUS_WORD = "PreviousWord";
    public const string PREVIOUS_WORD_ACTION_ID = ACTION_PREFIX + PREVIOUS_WORD;

    public const string NEXT_WORD = "NextWord";
    public const string NEXT_WORD_ACTION_ID = ACTION_PREFIX + NEXT_WORD;

    private readonly TextControlImpl myTextControl;
    /// <summary>
    /// Not readonly, so the IsStarted and X setters called through this field change the stored
    /// struct rather than a copy.
    /// </summary>
    private UpDownMovementState myUpDownMovementState;
    private readonly UndoManager myUndoManager;

    /// <summary>
    /// Subscribes to CaretMoved so that any caret move clears the vertical-movement state, and
    /// creates an undo history that belongs to this instance.
    /// </summary>
    internal TextControlActions(TextControlImpl textControl)
    {
      myTextControl = textControl;
      myUpDownMovementState = new UpDownMovementState(false);
      myTextControl.Caret.CaretMoved += EndUpDownMovement;
      myUndoManager = new UndoManager(myTextControl);
    }

    private void EndUpDownMovement(object sender, CaretMovedEventArgs e)
    {
      myUpDownMovementState.IsStarted = false;
    }

    /// <summary>
    /// When true, MoveCaret moves the selection's lead end instead of the caret, so every movement
    /// action extends the selection.
    /// </summary>
    public bool ShiftMode { get; set; }

    /// <summary>
    /// Steps one column left, or to the end-of-line column of the previous row when at column 0;
    /// does nothing at the very start.
    /// </summary>
    [Action]
    [Shortcut(Keys.Left)]
    [Caret]
    public void Left()
    {
      TextControlLineColumn? leftVP = GetLeftVP();
      if (leftVP == null) return;
      MoveCaret(leftVP.Value);
    }

    /// <summary>
    /// Smart scrolling to the target happens in both modes, so a selection grown past the viewport
    /// edge is brought into view as well.
    /// </summary>
    private void MoveCaret(TextControlLineColumn targetVP)
    {
      if (!ShiftMode)
        myTextControl.Caret.MoveTo(targetVP, CaretVisualPlacement.DontScrollIfVisible);
      else
        ((SelectionModelImpl) myTextControl.Selection).SetLeadSelection(
          myTextControl.TranslateTextControlToDoc(targetVP));
      myTextControl.Scrolling.ScrollTo(myTextControl.Coords.FromTextControlLineColumn(targetVP), TextControlScrollType.Smart);
    }


    private TextControlLineColumn? GetLeftVP()
    {
      return GetLeftVP(myTextControl.Caret.Position.Value.ToTextControlLineColumn());
    }

    /// <summary>
    /// Example: (3, 5) gives (3, 4); (3, 0) gives (2, EOL column of row 2); (0, 0) gives null,
    /// which callers treat as the start of the document.
    /// </summary>
    private TextControlLineColumn? GetLeftVP(TextControlLineColumn visualPosition)
    {
      if (visualPosition.Column > Int32<TextControlColumn>.O)
      {
        return new TextControlLineColumn(visualPosition.Line, visualPosition.Column - (Int32<TextControlColumn>)1);
      }
      if (visualPosition.Line > (Int32<TextControlLine>)0)
      {
        IRow row = myTextControl.RowModel.GetRow(visualPosition.Line - (Int32<TextControlLine>)1);
        return new TextControlLineColumn(row.Index, row.GetEOLColumnIndex());
      }
      return null;
    }

    /// <summary>
    /// Mirror of GetLeftVP: stepping past the end-of-line column wraps to column 0 of the next row,
    /// and null means the last row's end has been reached.
    /// </summary>
    private TextControlLineColumn? GetRightVP(TextControlLineColumn visualPosition)
    {
      if (visualPosition.Column < myTextControl.RowModel.GetRow(visualPosition.Line).GetEOLColumnIndex())
      {
        return new TextControlLineColumn(visualPosition.Line, visualPosition.Column + (Int32<TextControlColumn>)1);
      }
      if (visualPosition.Line + (Int32<TextControlLine>)1 < myTextControl.RowModel.GetRowCount())
      {
        IRow row = myTextControl.RowModel.GetRow(visualPosition.Line + (Int32<TextControlLine>)1);
        return new TextControlLineColumn(row.Index, Int32<TextControlColumn>.O);
      }
      return null;
    }

    [Shortcut(Keys.Z | Keys.Control)]
    [Action]
    public void Undo()
    {
      myUndoManager.Undo();
    }

    /// <summary>
    /// Advances while the row's column count is greater than the caret column, otherwise wraps to
    /// the start of the next row; on the last row's end nothing moves but the caret is still
    /// scrolled into view.
    /// </summary>
    [Action]
    [Shortcut(Keys.Right)]
    [Caret]
    public void Right()
    {
      TextControlLineColumn caretPos = myTextControl.Caret.Position.Value.ToTextControlLineColumn();
      IRow activeRow = myTextControl.RowModel.GetRow(caretPos.Line);
      if (activeRow.GetColumnCount() > caretPos.Column)
      {
        MoveCaret(new TextControlLineColumn(caretPos.Line, caretPos.Column + (Int32<TextControlColumn>)1));
      }
      else if (caretPos.Line + (Int32<TextControlLine>)1 < myTextControl.RowModel.GetRowCount())
      {
        MoveCaret(new TextControlLineColumn(caretPos.Line + (Int32<TextControlLine>)1, Int32<TextControlColumn>.O));
      }
      myTextControl.Scrolling.ScrollTo(myTextControl.Caret.Position.Value, TextControlScrollType.Smart);
    }

    /// <summary>
    /// Row 0 has nothing above it, so the action returns without touching the sticky X.
    /// </summary>
    [Action]
    [Shortcut(Keys.Up)]
    [Caret]
    public void Up()
    {
      TextControlLineColumn caretPos = myTextControl.Caret.Position.Value.ToTextControlLineColumn();
      if (caretPos.Line == Int32<TextControlLine>.O) return;
      Int32<TextControlLine> targetRow = caretPos.Line - (Int32<TextControlLine>)1;
      MoveVerticallyAndScroll(targetRow);
    }

    /// <summary>
    /// The guard stops on the last row (row count minus one), so the target row index always
    /// exists.
    /// </summary>
    [Caret]
    [Action]
    [Shortcut(Keys.Down)]
    public void Down()
    {
      TextControlLineColumn caretPos = myTextControl.Caret.Position.Value.ToTextControlLineColumn();
      if (caretPos.Line >= myTextControl.RowModel.GetRowCount() - (Int32<TextControlLine>)1) return;
      Int32<TextControlLine> targetRow = caretPos.Line + (Int32<TextControlLine>)1;
      MoveVerticallyAndScroll(targetRow);
    }

    /// <summary>
    /// Moves up by one viewport height; MoveVertically(Height) keeps the caret at the same distance
    /// from the viewport top.
    /// </summary>
    [Caret]
    [Shortcut(Keys.PageUp)]
    [Action]
    public void PageUp()
    {
      MoveVertically(-myTextControl.Scrolling.ViewportRect.Value.Height);
    }

    [Action]
    [Shortcut(Keys.PageDown)]
    [Caret]
    public void PageDown()
    {
      MoveVertically(myTextControl.Scrolling.ViewportRect.Value.Height);
    }

    /// <summary>
    /// Finds the row under the caret's top Y shifted by delta, clamps it into [0, rowCount - 1],
    /// moves there with the sticky X, then scrolls so the caret keeps its old offset from the
    /// viewport top. Example: caret top 500 with viewport top 400 gives offset 100; if the caret
    /// lands at 1100 the viewport top becomes 1000.
    /// </summary>
    private void MoveVertically(Height delta)
    {
      Rect oldCaretPosRect = myTextControl.Caret.Position.Value.ToCanvas();
      Y oldCaretY = oldCaretPosRect.Top;
      Y targetCaretY = oldCaretY + delta;
      Int32<TextControlLine> targetRow = ((TextControlCanvas)myTextControl.Canvas).GetRowContaining(targetCaretY);
      if (targetRow < Int32<TextControlLine>.O)
        targetRow = Int32<TextControlLine>.O;
      if (targetRow >= myTextControl.RowModel.GetRowCount())
        targetRow = myTextControl.RowModel.GetRowCount() - (Int32<TextControlLine>)1;

      Rect oldVpPosition = myTextControl.Scrolling.ViewportRect.Value;
      // Captured before the move, because the move itself scrolls and changes the viewport.
      Height oldCaretOffsetFromVpTop = oldCaretY - oldVpPosition.Top;

      MoveVertically(targetRow);

      Rect newCaretPosition = myTextControl.Caret.Position.Value.ToCanvas();
      Y newVpTop = newCaretPosition.Top - oldCaretOffsetFromVpTop;
      // The new top is clamped to at least 0 and at most extent height minus caret height, so
      // paging near either end of the document does not scroll beyond its content.
      Y newVpTopCorrected = Y.Max(Y.Zero, Y.Min(newVpTop, Y.Zero + myTextControl.Canvas.GetExtentHeight() - myTextControl.InternalCanvasControl.GetCaretRect().Height));
      myTextControl.Scrolling.ScrollTo(new PointEx(oldVpPosition.Left, newVpTopCorrected));
    }
    /// <summary>
    /// Translates document offset 0 into a text-control position and moves there, extending the
    /// selection in ShiftMode.
    /// </summary>
    [Shortcut(Keys.MButton | Keys.Space | Keys.Control)]
    [Caret]
    [Action]
    public void DocumentHome()
    {
      TextControlLineColumn newCaretVp = myTextControl.TranslateDocOffsToTextControlPos(new DocOffsetAndVirtual(0));
      MoveCaret(newCaretVp);
    }

    /// <summary>
    /// Uses the document's text length as the offset, i.e. the position after the last character.
    /// </summary>
    [Action]
    [Caret]
    [Shortcut(Keys.LButton | Keys.RButton | Keys.Space | Keys.Control)]
    public void DocumentEnd()
    {
      TextControlLineColumn newCaretVp = myTextControl.TranslateDocOffsToTextControlPos(
        new DocOffsetAndVirtual(myTextControl.Document.GetTextLength()));
      MoveCaret(newCaretVp);
    }

    /// <summary>
    /// Toggles between the first non-blank column and column 0. Example: for "    foo" the home
    /// column is 4; the caret at 7 goes to 4, and the caret at 4 goes to 0.
    /// </summary>
    [Shortcut(Keys.Home)]
    [Caret]
    [Action]
    public void Home()
    {
      TextControlLineColumn caretPos = myTextControl.Caret.Position.Value.ToTextControlLineColumn();
      IRow activeRow = myTextControl.RowModel.GetRow(caretPos.Line);
      Int32<TextControlColumn> homeColumn = GetHomeColumn(activeRow);
      MoveCaret(new TextControlLineColumn(caretPos.Line, homeColumn == caretPos.Column ? Int32<TextControlColumn>.O : homeColumn));
    }

    /// <summary>
    /// Targets the row's end-of-line column, the same column GetLeftVP uses when wrapping to the
    /// previous row.
    /// </summary>
    [Caret]
    [Shortcut(Keys.End)]
    [Action]
    public void End()
    {
      TextControlLineColumn caretPos = myTextControl.Caret.Position.Value.ToTextControlLineColumn();
      Int32<TextControlColumn> endColumn = myTextControl.RowModel.GetRow(caretPos.Line).GetEOLColumnIndex();
      MoveCaret(new TextControlLineColumn(caretPos.Line, endColumn));
    }

    /// <summary>
    /// Scrolls to the caret's final position after the move, on top of the scrolling MoveCaret
    /// does.
    /// </summary>
    private void MoveVerticallyAndScroll(Int32<TextControlLine> targetRowIndex)
    {
      MoveVertically(targetRowIndex);
      myTextControl.Scrolling.ScrollTo(myTextControl.Caret.Position.Value, TextControlScrollType.Smart);
    }

    /// <summary>
    /// The first move of a run takes X from the caret's canvas left edge; later moves reuse the
    /// stored X, so the column is chosen by pixel position rather than column number.
    /// </summary>
    private void MoveVertically(Int32<TextControlLine> targetRowIndex)
    {
      X preferredX = myUpDownMovementState.IsStarted
                       ? myUpDownMovementState.X
                       : myTextControl.Caret.Position.Value.ToCanvas().Left;

      IRow row = myTextControl.RowModel.GetRow(targetRowIndex);
      Int32<TextControlColumn> columnToMove = ((TextControlCanvas)myTextControl.Canvas).GetColumnContaining(row, preferredX);
      // A result of -1 is mapped to column 0.
      if (columnToMove == (Int32<TextControlColumn>)(-1))
      {
        columnToMove = Int32<TextControlColumn>.O;
      }
      MoveCaret(new TextControlLineColumn(targetRowIndex, columnToMove));
      // Set after MoveCaret because EndUpDownMovement clears IsStarted whenever the caret moves;
      // setting it earlier would let the move's own notification cancel the run.
      myUpDownMovementState.IsStarted = true;
      myUpDownMovementState.X = preferredX;
    }

    /// <summary>
    /// Returns the first column before the end of line that holds a document character other than
    /// space or tab; virtual space is skipped, and a row that is blank or empty gives 0.
    /// </summary>
    private Int32<TextControlColumn> GetHomeColumn(IRow row)
    {
      for (Int32<TextControlColumn> current = Int32<TextControlColumn>.O; current < row.GetEOLColumnIndex(); ++current)
      {
        Column column = row.GetColumn(current);
        switch (column.Type)
        {
          case ColumnType.VIRTUAL_SPACE:
            break;
          case ColumnType.DOCUMENT_CHAR:
            char ch = myTextControl.Document.Buffer[column.Offset];
            if (ch != ' ' && ch != '\t')
              return current;
            break;
        }
      }
      return Int32<TextControlColumn>.O;
    }

    /// <summary>
    /// Nothing is inserted when the document can't be made writable; otherwise the character goes
    /// through the same path as paste, replacing any selection.
    /// </summary>
    public void Type(char keyChar)
    {
      using (ModificationCookie cookie = myTextControl.Document.EnsureWritable())
      {
        if (cookie.EnsureWritableResult != EnsureWritableResult.OK)
          return;
        InsertString(new string(keyChar, 1));
      }
    }

    /// <summary>
    /// Runs inside a command on the command processor for the lifetime of this scope. With no
    /// selection the text is inserted at the caret; otherwise every selection range is replaced by
    /// the text, and the caret goes after the text at the selection start.
    /// </summary>
    private void InsertString(string text)
    {
      Lifetimes.Using(lifetime =>
        {
          Action<string> insertAction;
          IRangeMarker endMarker;
          int offset;
          PlatformObsoleteStatics.Instance.GetComponent<ICommandProcessor>().BeginCommand(lifetime, 
            "TextControl::InsertString");
          // Runs before the caret offset is read, so the offset reflects any text this call adds.
          myTextControl.FillVirtualSpaceUntilCaret();
          if (!myTextControl.Selection.HasSelection())
          {
            offset = (myTextControl.Caret).Offset();
            insertAction = (insTxt =>
              {
                myUndoManager.InsertText(offset, insTxt);
              });
          }
          else
          {
            // The smaller of active and anchor offsets is the selection start whichever direction
            // the selection was made.
            offset = Math.Min(myTextControl.Selection.GetActivePoint()
              .ToDocOffset(), myTextControl.Selection.GetAnchorPoint().ToDocOffset());
            insertAction = (repTxt =>
              {
                myTextControl.Selection.Ranges.Value
                  .ForEach(range => myUndoManager.ReplaceText(range.ToDocRangeNormalized(), repTxt));
              });
          }
          // A zero-length range marker at the insertion point is created before the edit; the
          // caret is then placed at its start plus the text length, e.g. a marker at 7 and text
          // "ab" put the caret at 9.
          endMarker = new DocumentRange(myTextControl.Document, new TextRange(offset))
            .CreateRangeMarker();
          insertAction(text);
          myTextControl.Caret.MoveTo(endMarker.Range.StartOffset + text.Length, 
            CaretVisualPlacement.DontScrollIfVisible);
        });
      
    }

    /// <summary>
    /// With a selection, every range is deleted. Otherwise the column at the caret decides: a
    /// document character is removed, end-of-line virtual space joins the next line, and any other
    /// virtual space leaves the text unchanged. Scrolling runs only when the writability check
    /// passes.
    /// </summary>
    [Shortcut(Keys.Delete)]
    [Editing]
    [Action]
    public void Delete()
    {
      using(ModificationCookie cookie = myTextControl.Document.EnsureWritable())
      {
        if(cookie.EnsureWritableResult != EnsureWritableResult.OK)
          return;
        if(myTextControl.Selection.HasSelection())
        {
          // This deletion of a selection goes through the undo history.
          myTextControl.Selection.Ranges.Value
            .ForEach((TextControlPosRange range) => myUndoManager.DeleteText(range.ToDocRangeNormalized()));
        }
        else
        {
          TextControlLineColumn caretPos = myTextControl.Caret.Position.Value.ToTextControlLineColumn();
          Column column = myTextControl.RowModel.GetColumn(caretPos);
          if(column.Type == ColumnType.DOCUMENT_CHAR)
          {
            // One-character range at the column's document offset; the caret stays in place, so
            // the following text moves under it.
            myUndoManager.DeleteText(new TextRange(column.Offset, column.Offset + 1));
          }
          else if(column.Type == ColumnType.VIRTUAL_SPACE && column.VirtualSpaceType == VirtualSpaceType.EOL)
          {
            DeleteEOL(caretPos);
          }
        }
      }
      myTextControl.Scrolling.ScrollTo(myTextControl.Caret.Position.Value, TextControlScrollType.Smart);
    }

    /// <summary>
    /// Deletes the text between this row's end offset and the next row's start offset, which joins
    /// the two lines; on the last row there is nothing to join and nothing happens.
    /// </summary>
    private void DeleteEOL(TextControlLineColumn position)
    {
      IRow endingRow = myTextControl.RowModel.GetRow(position.Line);
      if (endingRow.Index + (Int32<TextControlLine>)1 < myTextControl.RowModel.GetRowCount())
      {
        IRow rowToDeleteFrom = myTextControl.RowModel.GetRow(endingRow.Index + (Int32<TextControlLine>)1);
        myUndoManager.DeleteText(new TextRange(endingRow.EndOffset, rowToDeleteFrom.StartOffset));
      }
    }

    /// <summary>
    /// Looks at the column left of the caret: a document character is deleted, end-of-line virtual
    /// space joins that row with the caret's row, and other virtual space only moves the caret
    /// left. At the document start nothing happens.
    /// </summary>
    [Action]
    [Editing]
    [Shortcut(Keys.Back)]
    public void Backspace()
    {
      using (ModificationCookie cookie = myTextControl.Document.EnsureWritable())
      {
        if (cookie.EnsureWritableResult != EnsureWritableResult.OK)
          return;

        TextControlLineColumn? left = GetLeftVP();
        if (!left.HasValue)
          return;

        Column column = myTextControl.RowModel.GetColumn(left.Value);
        if (column.Type == ColumnType.DOCUMENT_CHAR)
        {
          myUndoManager.DeleteText(new TextRange(column.Offset, column.Offset + 1));
          // The left position is computed before the deletion and stays valid, because only text
          // at or after it is removed.
          MoveCaret(left.Value);
        }
        else if (column.Type == ColumnType.VIRTUAL_SPACE && column.VirtualSpaceType == VirtualSpaceType.EOL)
        {
          // left.Value lies on the previous row at its end-of-line column, so DeleteEOL removes
          // the line break between that row and the caret's row.
          DeleteEOL(left.Value);
          MoveCaret(left.Value);
        }
        else if (column.Type == ColumnType.VIRTUAL_SPACE)
        {
          Left();
        }
      }
    }

    /// <summary>
    /// Copies the current line's indentation as spaces onto the new line. Example: caret at offset
    /// 30 on a line whose home column is 4 inserts "\r\n" plus four spaces and puts the caret at
    /// 36, the 2 being the CRLF length.
    /// </summary>
    [Editing]
    [Shortcut(Keys.Return)]
    [Shortcut(Keys.LButton | Keys.MButton | Keys.Back | Keys.Shift)]
    [Action]
    public void Enter()
    {
      using (ModificationCookie cookie = myTextControl.Document.EnsureWritable())
      {
        if (cookie.EnsureWritableResult != EnsureWritableResult.OK)
          return;

        TextControlLineColumn caretPos = myTextControl.Caret.Position.Value.ToTextControlLineColumn();
        // The home column counts columns, so a tab in the indentation becomes one space on the new
        // line.
        Int32<TextControlColumn> homeColumn = GetHomeColumn(myTextControl.RowModel.GetRow(caretPos.Line));

        int offset = myTextControl.Caret.Offset();
        myUndoManager.InsertText(offset, "\r\n" + new string(' ', (int)homeColumn));
        myTextControl.Caret.MoveTo(offset + (int)homeColumn + 2, CaretVisualPlacement.DontScrollIfVisible);
      }
    }

    /// <summary>
    /// Joins the selected pieces with Environment.NewLine and puts them on the clipboard; with no
    /// selection the clipboard is left unchanged.
    /// </summary>
    [Action]
    [Shortcut(Keys.LButton | Keys.MButton | Keys.Back | Keys.Space | Keys.Control)]
    [Shortcut(Keys.C | Keys.Control)]
    public void Copy()
    {
      if (myTextControl.Selection.HasSelection())
      {
        string text =
          myTextControl.Selection.GetSelectedText()
                       .AggregateString(Environment.NewLine);
        PlatformObsoleteStatics.Instance.GetComponent<JetBrains.UI.Clipboard>().SetDataObject(text);
      }
    }

    /// <summary>
    /// Text is copied to the clipboard only after the writability check passes, then each range is
    /// deleted through the undo history as a separate undo step.
    /// </summary>
    [Editing]
    [Action]
    [Shortcut(Keys.X | Keys.Control)]
    [Shortcut(Keys.RButton | Keys.MButton | Keys.Back | Keys.Space | Keys.Shift)]
    public void Cut()
    {
      using (ModificationCookie cookie = myTextControl.Document.EnsureWritable())
      {
        if (cookie.EnsureWritableResult != EnsureWritableResult.OK)
          return;
        if (myTextControl.Selection.HasSelection())
        {
          string selectedText = myTextControl.Selection.GetSelectedText().AggregateString(Environment.NewLine);
          PlatformObsoleteStatics.Instance.GetComponent<JetBrains.UI.Clipboard>().SetDataObject(selectedText);
          myTextControl.Selection.Ranges.Value.ForEach(range => myUndoManager.DeleteText(range.ToDocRangeNormalized()));
        }
      }
    }
    /// <summary>
    /// A null clipboard text leaves the document unchanged; otherwise the text is inserted like
    /// typed input, replacing any selection.
    /// </summary>
    [Action]
    [Editing]
    [Shortcut(Keys.LButton | Keys.MButton | Keys.Back | Keys.Space | Keys.Shift)]
    [Shortcut(Keys.V | Keys.Control)]
    public void Paste()
    {
      using (ModificationCookie cookie = myTextControl.Document.EnsureWritable())
      {
        if (cookie.EnsureWritableResult != EnsureWritableResult.OK)
          return;
        string text = PlatformObsoleteStatics.Instance.GetComponent<JetBrains.UI.Clipboard>().GetText();
        if (text != null)
          InsertString(text);
      }
    }

    /// <summary>
    /// Selects the range from offset 0 to the document length.
    /// </summary>
    [Shortcut(Keys.A | Keys.Control)]
    [Action]
    public void SelectAll()
    {
      myTextControl.Selection.SetRange(TextRange.FromLength(myTextControl.Document.GetTextLength()));
    }


    /// <summary>
    /// Walks left with GetLeftVP until the start of a word; see GoToWord.
    /// </summary>
    [Shortcut(Keys.LButton | Keys.MButton | Keys.Space | Keys.Control)]
    [Caret]
    [Action]
    public void PreviousWord()
    {
      GoToWord((GetLeftVP), (IsWordStartGoingLeft));
    }


    /// <summary>
    /// Walks right with GetRightVP until the start of the next word; see GoToWord.
    /// </summary>
    [Action]
    [Shortcut(Keys.LButton | Keys.RButton | Keys.MButton | Keys.Space | Keys.Control)]
    [Caret]
    public void NextWord()
    {
      GoToWord((GetRightVP), IsWordStartGoingRight);
    }

    /// <summary>
    /// Swaps the arguments so IsWordStartGoingLeft always receives the earlier column first and the
    /// later one second, whichever direction the walk goes.
    /// </summary>
    private bool IsWordStartGoingRight(Column first, Column second)
    {
      return IsWordStartGoingLeft(second, first);
    }

    /// <summary>
    /// Takes one step from the caret, then keeps stepping until columnPredicate finds a word
    /// boundary between the new and previous columns, and moves to the later of the two. Example in
    /// "foo bar" with the caret at 7 going left: steps 6, 5 and 4 find no boundary until the step
    /// to 3 (' ' before 'b'), so the caret lands at 4. Hitting the document edge moves to the last
    /// position reached.
    /// </summary>
    private void GoToWord(Func<TextControlLineColumn, TextControlLineColumn?> vpt, Func<Column, Column, bool> columnPredicate)
    {
      TextControlLineColumn? vp = vpt(myTextControl.Caret.Position.Value.ToTextControlLineColumn());
      if (vp == null)
        return;

      Column prevColumn = myTextControl.RowModel.GetColumn(vp.Value);
      while (true)
      {
        TextControlLineColumn? left = vpt(vp.Value);
        if (left == null)
          break;
        Column leftColumn = myTextControl.RowModel.GetColumn(left.Value);
        if (columnPredicate(leftColumn, prevColumn))
        {
          MoveCaret(TextControlLineColumn.Max(vp.Value, left.Value));
          return;
        }
        prevColumn = leftColumn;
        vp = left;
      }
      MoveCaret(vp.Value);
    }

    [Action]
    [Editing]
    [Shortcut(Keys.Tab)]
    public void Tab()
    {
      using (ModificationCookie cookie = myTextControl.Document.EnsureWritable())
      {
        if (cookie.EnsureWritableResult != EnsureWritableResult.OK)
          return;
        InsertString("\t");
      }
    }

    /// <summary>
    /// first is the earlier column and second the later; true when a word starts at second. Between
    /// two document characters that is a non-letter-or-digit followed by a letter or digit, or
    /// whitespace followed by non-whitespace. Virtual space followed by a non-whitespace character,
    /// and a non-whitespace character followed by virtual space, also count. Two virtual columns
    /// never do, and any other column type throws.
    /// </summary>
    private bool IsWordStartGoingLeft(Column first, Column second)
    {
      switch (second.Type)
      {
        case ColumnType.DOCUMENT_CHAR:
          char next = GetCharAt(second.Offset);
          switch (first.Type)
          {
            case ColumnType.VIRTUAL_SPACE:
              return !char.IsWhiteSpace(next);
            case ColumnType.DOCUMENT_CHAR:
              char prev = GetCharAt(first.Offset);
              return !IsWordPart(prev) && IsWordPart(next) || (char.IsWhiteSpace(prev) && !char.IsWhiteSpace(next));
            default:
              throw new ArgumentException("Weird column type");
          }
        case ColumnType.VIRTUAL_SPACE:
          switch (first.Type)
          {
            case ColumnType.VIRTUAL_SPACE:
              return false;
            case ColumnType.DOCUMENT_CHAR:
                char prev = GetCharAt(first.Offset);
              return !char.IsWhiteSpace(prev);
            default:
              throw new ArgumentException("Weird column type");
          }
        default:
          throw new ArgumentException("Weird column type");
      }
    }

    /// <summary>
    /// Only letters and digits count as word characters, so punctuation such as '_' or '.' is a
    /// boundary like whitespace.
    /// </summary>
    private static bool IsWordPart(char c)
    {
      return char.IsLetterOrDigit(c);
    }

    private char GetCharAt(int offset)
    {
      return myTextControl.Document.Buffer[offset];
    }

    #region Undo support

    /// <summary>
    /// Linear undo history: each edit records a closure that restores the text and the caret offset
    /// from before the edit. Undo pops and runs the newest one; on an empty stack it does nothing.
    /// The offsets captured in the closures stay correct only because undos run in reverse order of
    /// the edits.
    /// </summary>
    private class UndoManager
    {
      private class Command
      {
        public Command(Action @do, Action undo)
        {
          Do = @do;
          Undo = undo;
        }
        public Action Do { get; private set; }
        public Action Undo { get; private set; }
      }

      private readonly ITextControl myTextControl;
      private readonly Stack<Command> myStack;

      public UndoManager(ITextControl textControl)
      {
        myTextControl = textControl;
        myStack = new Stack<Command>();
      }

      public void InsertText(int offset, string text)
      {
        // The caret offset is read before the edit so that undo puts the caret back where it was,
        // not where the edit left it.
        int caretOffset = myTextControl.Caret.Offset();
        DoCommand(
          () => myTextControl.Document.InsertText(offset, text),
          () =>
            {
              myTextControl.Document.DeleteText(new TextRange(offset, offset + text.Length));
              myTextControl.Caret.MoveTo(caretOffset, CaretVisualPlacement.DontScrollIfVisible);
            }
          );
      }

      public void DeleteText(TextRange range)
      {
        // The removed text must be read before the delete runs, since undo reinserts it at the
        // range start.
        string text = myTextControl.Document.GetText(range);
        int caretOffset = myTextControl.Caret.Offset();
        DoCommand(() => myTextControl.Document.DeleteText(range),
          () =>
            {
              myTextControl.Document.InsertText(range.StartOffset, text);
              myTextControl.Caret.MoveTo(caretOffset, CaretVisualPlacement.DontScrollIfVisible);
            }
          );
      }

      /// <summary>
      /// Undo replaces the range now covered by the new text with the old text. Example: replacing
      /// 10..15 ("hello") with "ab" is undone by replacing 10..12 with "hello".
      /// </summary>
      public void ReplaceText(TextRange range, string text)
      {
        string oldText = myTextControl.Document.GetText(range);
        int caretOffset = myTextControl.Caret.Offset();
        DoCommand(
          () => myTextControl.Document.ReplaceText(range, text),
          () =>
            {
              myTextControl.Document.ReplaceText(new TextRange(range.StartOffset, range.StartOffset + text.Length), oldText);
              myTextControl.Caret.MoveTo(caretOffset, CaretVisualPlacement.DontScrollIfVisible);
            }
          );
      }

      /// <summary>
      /// The action runs before the command is pushed, so the stack holds only edits that ran
      /// without throwing.
      /// </summary>
      private void DoCommand(Action @do, Action undo)
      {
        @do();
        myStack.Push(new Command(@do, undo));
      }

      public void Undo()
      {
        if (myStack.Count == 0)
          return;

        myStack.Pop().Undo();
      }
    }

    #endregion
  }
}
