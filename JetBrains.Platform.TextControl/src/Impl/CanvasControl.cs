/*
 * A WinForms control that paints a text control's canvas and turns window input into caret moves,
 * selection changes, typing and scrolling. Mouse, keyboard and scroll-bar events are handed to the
 * text control, mostly through the shell's reentrancy guard and read lock. myScrollingPosition is
 * the shared state: UpdateScrollBars clamps it and copies it into the two scroll bars, and the
 * nested scrolling model publishes the resulting viewport. Painting shifts the clip rectangle into
 * canvas coordinates, runs the background, text and underline painters in that order, and then
 * draws the caret. Init must be called after construction to hook Resize, size the scroll bars and
 * create the actions object.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.TextControl.Actions;
using JetBrains.TextControl.Actions.Adapters;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.DataContext;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Impl.Painting;
using JetBrains.UI.CommonControls;
using JetBrains.Util;
using JetBrains.Threading;
using JetBrains.Util.Concurrency;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.Util.Special;
using JetBrains.VsIntegration.TextControl;
using JetBrains.Interop.WinApi;
using System.Windows.Forms;
using KeyEventArgs = System.Windows.Forms.KeyEventArgs;

namespace JetBrains.TextControl.Impl
{
  /// <summary>
  /// Listens for document-model changes so that row updates repaint the control and resize its
  /// scroll bars. Also provides data rules that expose the owning text control through the data
  /// context.
  /// </summary>
  public class CanvasControl : SafeUserControl, IDocumentModelChangeListener, IDataRuleProvider
  {
    /// <summary>
    /// Terminated in Dispose. It also bounds the lifetime of the callback merger created in the
    /// constructor.
    /// </summary>
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime myDisposables = Lifetimes.Define(EternalLifetime.Instance);
    private readonly VScrollBar myVScrollBar;
    private readonly IEditorGraphicsProvider myGraphicsProvider;
    private readonly HScrollBar myHScrollBar;
    private readonly TextControlImpl myTextControl;
    private readonly TextControlPane myPane;

    private readonly Timer myTimer;

    /// <summary>
    /// Canvas coordinate of the control's top-left corner. It is added to mouse coordinates,
    /// subtracted in GetControlRectangle, and kept in step with the scroll-bar values.
    /// </summary>
    private PointF myScrollingPosition;
    private IEditorGraphics myEditorGraphics;
    /// <summary>
    /// Visual line and column of the caret. It is changed only through PositionCaret and
    /// SetCaretPositionOnDocumentChange.
    /// </summary>
    private TextControlLineColumn myCaretPosition;
    /// <summary>
    /// True while the control has focus. The caret is painted only when this and myCaretPhase are
    /// both true.
    /// </summary>
    private bool myIsCaretVisible;
    private bool myCaretPhase;
    private TextControlActions myTextControlActions;
    private BackgroundPainter myBackgroundPainter;
    private UnderlinePainter myUnderlinePainter;
    /// <summary>
    /// Extra space added to the canvas extent so the view can scroll past the end of the text. It
    /// is zero for viewers.
    /// </summary>
    private readonly Width myExtraWidth;
    private readonly Height myExtraHeight;
    private readonly MyScrollingModel myScrollingModel;
    private readonly UnguardedCallbackMerger myUnguardedCallbacks;
    private readonly StandaloneTextControlWin32Adapter myWin32Adapter;
    private readonly TextControlTypingHandlers myTypingHandlers;
    private readonly IShellLocks myShellLocks;
    private readonly IEnumerable<IDataRule> myDataRules;

    internal CanvasControl(
      TextControlImpl textControl, 
      TextControlPane pane,
      HScrollBar hScrollBar, VScrollBar vScrollBar,
      [NotNull] IEditorGraphicsProvider graphicsProvider,
      StandaloneTextControlWin32Adapter win32adapter,
      TextControlTypingHandlers typinghandlers,
      IShellLocks shellLocks
      )
    {
      // Checked first because the graphics object is created from this provider on the next lines.
      if (graphicsProvider == null) 
        throw new ArgumentNullException("graphicsProvider");
      myTextControl = textControl;
      myShellLocks = shellLocks;
      myPane = pane;
      myWin32Adapter = win32adapter;
      myGraphicsProvider = graphicsProvider;
      myEditorGraphics = myGraphicsProvider.CreateEditorGraphics(this, BackColor);
      // Sets BackColor and the markup's default foreground, and builds the background and
      // underline painters that PaintImpl relies on.
      ApplySchemeColors(myTextControl.Scheme);

      myScrollingPosition = new PointF(0, 0);
      myHScrollBar = hScrollBar;
      myVScrollBar = vScrollBar;
      myScrollingModel = new MyScrollingModel(this, shellLocks);
      // Registers the text control under TEXT_CONTROL. GetDataRules returns this rule set.
      myDataRules = DataRules.AddRule("TextControlOfCanvasControl", DataContext.DataConstants.TEXT_CONTROL, textControl);
      myHScrollBar.Scroll += MyHScrollBar_OnScroll;
      myVScrollBar.Scroll += MyVScrollBar_OnScroll;

      // User painting, double buffering and AllPaintingInWmPaint together mean that all drawing,
      // background included, happens in OnPaint.
      SetStyle(ControlStyles.UserPaint, true);
      SetStyle(ControlStyles.DoubleBuffer, true);
      SetStyle(ControlStyles.AllPaintingInWmPaint, true);

      // A blink time of zero or less leaves myTimer null. The caret then stays in the phase
      // ShowCaret gives it, which is on.
      int captime = Win32Declarations.GetCaretBlinkTime();
      if (captime > 0)
      {
        // caret blinking
        myTimer = new Timer { Interval = (captime) };
        myTimer.Tick += CaretTimerTick;
      }
      else
      {
        myTimer = null;
      }

      Cursor = Cursors.IBeam;

      {
        IEditorFont font = myEditorGraphics.GetEditorFont(myTextControl.Scheme.Attributes.FontAttributes);
        // For example, if 'A' is 8 units wide, an editor gets 80 units of extra width, and an
        // extra height of five line heights (ascent plus descent).
        myExtraWidth = myTextControl.IsViewer ?  Graphics.Width.ZERO : font.GetCharacterWidth('A')*10;
        myExtraHeight = myTextControl.IsViewer ?  Graphics.Height.ZERO : (font.GetAscent() +
                                        font.GetDescent())*5;
        myUnguardedCallbacks = new UnguardedCallbackMerger(myDisposables, myShellLocks.ReentrancyGuard, UnguardedCallbackMerger.BehaviorFlags.ExecuteIfNotInRholock);
        myTypingHandlers = typinghandlers;
      }
    }

    /// <summary>
    /// Flips the blink phase and invalidates only the caret's client rectangle. Exceptions are
    /// logged so they are not thrown out of the timer event.
    /// </summary>
    private void CaretTimerTick(object sender, EventArgs e)
    {
      try
      {
        myCaretPhase = !myCaretPhase;
        Invalidate(GetControlRectangle(GetCaretRect()));
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
    }

    public IEditorGraphics EditorGraphics 
    { get { return myEditorGraphics; } }

    /// <summary>
    /// Takes focus, then moves the caret to the character nearest the click, running under the
    /// reentrancy guard and the read lock. A click at client (10,20) with scroll (0,300) maps to
    /// canvas (10,320).
    /// </summary>
    protected override void OnMouseDown(MouseEventArgs e)
    {
      base.OnMouseDown(e);
      Focus();
      myShellLocks.ReentrancyGuard.ExecuteOrQueue("OnMouseDown", () =>
                                                                    myShellLocks.ExecuteWithReadLock(() =>
                                                                                                       {
                                                                                                         float x = e.X + myScrollingPosition.X;
                                                                                                         float y = e.Y + myScrollingPosition.Y;
                                                                                                         var visual = myTextControl.CanvasToNearestVisual(new PointEx(new X(x), new Y(y)));

                                                                                                         myTextControl.Caret.MoveTo(visual, CaretVisualPlacement.DontScrollIfVisible);
                                                                                                       }
      ));

    }

    /// <summary>
    /// One wheel notch is 120 delta units. With Delta -240 and 3 lines per notch, numTicks is -2
    /// and scrollLines is -6, so the value grows by 6 × SmallChange. The result is clamped to the
    /// range 0 to Maximum − LargeChange.
    /// </summary>
    protected override void OnMouseWheel(MouseEventArgs e)
    {
      int numTicks = e.Delta / 120;
      int scrollLines = numTicks * SystemInformation.MouseWheelScrollLines;

      int value = (myVScrollBar.Value - scrollLines*myVScrollBar.SmallChange); 
      if (value < 0) 
      { 
        value = 0; 
      } 
      else if (value > myVScrollBar.Maximum - myVScrollBar.LargeChange) 
      { 
        value = Math.Max (myVScrollBar.Maximum - myVScrollBar.LargeChange, 0); 
      } 
      // Setting Value in code does not raise the Scroll event. The position is therefore stored
      // here and the update is run directly.
      myVScrollBar.Value = (value); 
      myScrollingPosition.Y = value;

      
      UpdateByScrolling();
    }


    /// <summary>
    /// The canvas point is computed on every move, but only a left-button drag moves the
    /// selection's lead end. It is converted to document coordinates first and applied through
    /// ExecuteOrQueueReadLock.
    /// </summary>
    protected override void OnMouseMove(MouseEventArgs e)
    {
      float x = e.X + myScrollingPosition.X;
      float y = e.Y + myScrollingPosition.Y;
      TextControlLineColumn visual = myTextControl.CanvasToNearestVisual(new PointEx(new X(x), new Y(y)));
      if (e.Button == MouseButtons.Left)
      {
        myShellLocks.ExecuteOrQueueReadLock("SetLeadSelection", () => ((SelectionModelImpl) myTextControl.Selection).SetLeadSelection(myTextControl.TranslateTextControlToDoc(visual)));
      }

      base.OnMouseMove(e);
    }

    /// <summary>
    /// Control characters are ignored here and left to the key-down path. Printable characters are
    /// typed and marked handled.
    /// </summary>
    protected override void OnKeyPress(KeyPressEventArgs e)
    {
      if (char.IsControl(e.KeyChar))
        return;

      Type(e.KeyChar);
      e.Handled = true;
    }

    /// <summary>
    /// Types non-control characters unless Alt is held, so Alt+letter mnemonics still reach dialog
    /// processing.
    /// </summary>
    protected override bool ProcessDialogChar(char charCode)
    {
      if (char.IsControl(charCode)) return base.ProcessDialogChar(charCode);
      else if ((ModifierKeys & Keys.Alt) != Keys.Alt)
      { Type(charCode); return true; }

      return base.ProcessDialogChar(charCode);
    }

    protected void Type(char charCode)
    {
      // Typing handlers run through ExecuteOrQueue, so a keystroke that arrives when they cannot
      // run now is queued rather than run re-entrantly.
      IThreadingEx.ExecuteOrQueue(myShellLocks, "CanvasControl.Type", () => myTypingHandlers.Type(myTextControl, charCode));
    }

    protected override void OnKeyDown(KeyEventArgs e)
    {
      // The Win32 adapter gets the key first. Only keys it leaves unhandled reach the base
      // control.
      e.Handled = myWin32Adapter.ProcessKey(e.KeyData, myTextControl);

      if (!e.Handled)
      {
        base.OnKeyDown(e);
      }
    }

    /// <summary>
    /// Gives the adapter keys that dialog processing would otherwise consume before OnKeyDown sees
    /// them, such as navigation keys.
    /// </summary>
    protected override bool ProcessDialogKey(Keys keyData)
    {
      bool handled = myWin32Adapter.ProcessKey(keyData, myTextControl);
      return handled || base.ProcessDialogKey(keyData);
    }

    protected override void OnGotFocus(EventArgs e)
    {
      base.OnGotFocus(e);

      ShowCaret();
    }

    /// <summary>
    /// Starts in the on phase so the caret appears at once, then lets the timer blink it.
    /// </summary>
    private void ShowCaret()
    {
      myIsCaretVisible = true;
      myCaretPhase = true;
      if (myTimer != null)
      {
        myTimer.Start();
      }
      Invalidate(GetControlRectangle(GetCaretRect()));
    }

    protected override void OnLostFocus(EventArgs e)
    {
      base.OnLostFocus(e);
      HideCaret();
    }

    /// <summary>
    /// Invalidating after clearing the flag makes the next paint erase the caret.
    /// </summary>
    private void HideCaret()
    {
      myIsCaretVisible = false;
      Invalidate(GetControlRectangle(GetCaretRect()));
      if (myTimer != null)
      {
        myTimer.Stop();
      }
    }

    /// <summary>
    /// Clamps only at Maximum. ScrollTo, its caller here, has already clamped the value at zero.
    /// </summary>
    private static void SetScrollBar(int xValue, ScrollBar bar)
    {
      if (xValue < bar.Maximum)
      {
        bar.Value = xValue;
      }
      else
      {
        bar.Value = bar.Maximum;
      }
    }

    public void BeforeDocumentChange(DocumentChange args)
    {

    }

    public void OnDocumentChange(DocumentChange change, RowModelChangeInfo args)
    {
      // The row model's update args carry the canvas rectangle to repaint.
      UpdateCanvas(args.canvasUpdateArgs);
    }

    /// <summary>
    /// Terminates the lifetime first, which ends the callback merger before the timer and the
    /// graphics it might use are disposed.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
      if (disposing)
      {
        myDisposables.Terminate();

        if (myTimer != null)
        {
          myTimer.Dispose();
        }

        myEditorGraphics.Dispose();
      }
      base.Dispose(disposing);
    }

    private void MyVScrollBar_OnScroll(object sender, ScrollEventArgs e)
    {
      // The new position is stored at once. The work that depends on it may be queued by the
      // reentrancy guard and run later.
      myScrollingPosition.Y = (float)e.NewValue;
      myShellLocks.ReentrancyGuard.ExecuteOrQueue(
        "MyVScrollBar_OnScroll", 
        UpdateByScrolling);
    }

    /// <summary>
    /// Can run after a queued delay, so it returns if the control has been disposed in the
    /// meantime. Scroll ranges are recomputed only when a bar might be hidden. After that the
    /// viewport is republished and the control repainted.
    /// </summary>
    [Guard(Rgc.Guarded)]
    private void UpdateByScrolling()
    {
      if (IsDisposed)
        return;
      if (!ShouldShowHScrollBar() || !ShouldShowVScrollBar())
      {
        UpdateScrollBars();
      }

      ChangeScrollingPosition();
    }

    private void ChangeScrollingPosition()
    {
      // Refresh paints synchronously, so the new viewport is published before the repaint reads
      // it.
      myScrollingModel.OnVisualAreaChange();
      Refresh();
    }

    private void MyHScrollBar_OnScroll(object sender, ScrollEventArgs e)
    {
      myScrollingPosition.X = (float)e.NewValue;
      myShellLocks.ReentrancyGuard.ExecuteOrQueue(
        "MyHScrollBar_OnScroll",
        UpdateByScrolling);
    }

    /// <summary>
    /// Resets the ranges and thumb sizes, then pulls the scroll position back so the view does not
    /// pass the end of the content. With hMax 1000, Width 400 and X at 700, the test 700 ≥ 600 sets
    /// X to 600. If the content is narrower than the control, X becomes 0. The pane then shows or
    /// hides the bars. The viewport is republished only if clamping moved the position.
    /// </summary>
    private void UpdateScrollBars()
    {
      PointF oldScrollingPosition = myScrollingPosition;

      //update horizontal bar
      myHScrollBar.Minimum = 0;
      int hMax = GetScrollingWidth();
      myHScrollBar.Maximum = hMax;
      //update vertical bar
      myVScrollBar.Minimum = 0;
      var vHeightf = GetVisualCanvasHeight();
      int vHeight = (int)vHeightf.Value;
      myVScrollBar.Maximum = vHeight;
      UpdateScrollBarThumbSizes();

      //adjust position if needed
      if (myScrollingPosition.X >= (hMax - Width))
      {
        myScrollingPosition.X = Math.Max(hMax - Width, 0);
      }
      myHScrollBar.Value = (int)myScrollingPosition.X;

      if (myScrollingPosition.Y >= (vHeight - Height))
      {
        myScrollingPosition.Y = Math.Max(vHeight - Height, 0);
      }
      myVScrollBar.Value = (int)myScrollingPosition.Y;

      bool shouldShowVScrollBar = ShouldShowVScrollBar(), shouldShowHScrollBar = ShouldShowHScrollBar();
      myPane.UpdateControlBounds(shouldShowHScrollBar, shouldShowVScrollBar);
      if (oldScrollingPosition != myScrollingPosition)
      {
        ChangeScrollingPosition();
      }
    }

    /// <summary>
    /// Stays visible while the content is wider than the control, or while the view is scrolled
    /// horizontally, so the user can scroll back.
    /// </summary>
    private bool ShouldShowHScrollBar()
    {
      return Width < GetScrollingWidth() || myScrollingPosition.X != 0;
    }

    private bool ShouldShowVScrollBar()
    {
      return Height < GetVisualCanvasHeight().Value || myScrollingPosition.Y != 0;
    }

    private Height GetVisualCanvasHeight()
    {
      return myTextControl.DocumentModel.Canvas.GetExtentHeight() + myExtraHeight;
    }

    /// <summary>
    /// In virtual-space mode the caret can sit past the end of the text, so the width is at least
    /// the caret's X. For example, an extent of 500 with the caret at 620 gives 620.
    /// </summary>
    private int GetScrollingWidth()
    {
      Width extentWidth = GetVisualCanvasWidth();
      if (myTextControl.DocumentModel.IsVirtualSpace)
        return Math.Max((int) extentWidth.Value, (int) ((myTextControl.VisualToCanvas(myCaretPosition).X - X.Zero)).Value);
      else
        return (int) extentWidth.Value;
    }

    private Width GetVisualCanvasWidth()
    {
      return myTextControl.DocumentModel.Canvas.GetExtentWidth() + myExtraWidth;
    }

    /// <summary>
    /// The vertical step is about one row: an extent of 2000 with 99 rows gives 2000 / 100 = 20.
    /// The +1 keeps the divisor nonzero when there are no rows. The horizontal step is one
    /// eightieth of the extent width. A page is the control's own size.
    /// </summary>
    private void UpdateScrollBarThumbSizes()
    {
      ITextControlDocumentModel document = myTextControl.DocumentModel;
      myVScrollBar.SmallChange = (int)(document.Canvas.GetExtentHeight().Value / ((int)document.RowModel.GetRowCount() + 1));
      myHScrollBar.SmallChange = (int)(document.Canvas.GetExtentWidth().Value / 80);

      myVScrollBar.LargeChange = Height;
      myHScrollBar.LargeChange = Width;
    }


    /// <summary>
    /// Overridden without calling the base, so no layout work happens here. Sizing goes through the
    /// pane's UpdateControlBounds.
    /// </summary>
    protected override void OnLayout(LayoutEventArgs levent)
    {
    }

    /// <summary>
    /// Shifts the clip rectangle into canvas space and creates a painter whose origin is the scroll
    /// offset. The paint action runs directly when the guard cannot execute now instead of being
    /// queued, because the paint event's Graphics is used inside it.
    /// </summary>
    protected override void OnPaint(PaintEventArgs e)
    {
      Action action = () => myShellLocks.ExecuteWithReadLock(() =>
      {
        RectangleF clipRectangle = e.ClipRectangle;
        clipRectangle.Offset(myScrollingPosition);
          //base translation from [0,0] to [myScrollingPosition.X,myScrollingPosition.Y], myScrollingPosition in control coordinates
        using (IEditorPainter painter = myEditorGraphics.CreatePainter(e.Graphics, new PointEx(myScrollingPosition)))
        {
          PaintImpl(new Rect(clipRectangle), painter);
        }
      }
        );

      IThreading reentrancyGuard = myShellLocks;
      if (reentrancyGuard.ReentrancyGuard.CanExecuteNow)
        reentrancyGuard.ReentrancyGuard.Execute("CanvasControl.OnPaint", action);
      else
        action();
    }

    /// <summary>
    /// Fills the bounds with the back color and finds the rows they cover. A negative end row means
    /// nothing to draw. The three passes are ordered so text lies over backgrounds and underlines
    /// over text, and the caret is drawn last.
    /// </summary>
    public void PaintImpl(Rect bounds, IEditorPainter painter)
    {
      TextControlCanvas canvas = (TextControlCanvas) myTextControl.DocumentModel.Canvas;
      IEditorBrush backBrush = painter.Graphics.GetBrush(BackColor);
      Int32<TextControlLine> firstRow, lastRowPlus1;
      canvas.GetRowsInBounds(bounds, out firstRow, out lastRowPlus1);
      painter.FillRect(bounds, backBrush);
      if (lastRowPlus1 < Int32<TextControlLine>.O)
        return;

      PaintLines((int) firstRow, (int) lastRowPlus1, canvas, bounds, painter, myBackgroundPainter);
      PaintLines((int) firstRow, (int) lastRowPlus1, canvas, bounds, painter, new TextPainter(myTextControl));
      PaintLines((int) firstRow, (int) lastRowPlus1, canvas, bounds, painter, myUnderlinePainter);

      if (myIsCaretVisible)
      {
        PaintCaret(painter, canvas);
      }
    }

    /// <summary>
    /// Draws a filled block only over document characters or virtual space, and only in the on
    /// phase. In the off phase the background already painted shows through.
    /// </summary>
    private void PaintCaret(IEditorPainter painter, ITextControlCanvas canvas)
    {
      Rect rect = GetCaretRect();
      ITextControlDocumentModel document = myTextControl.DocumentModel;
      Column column = document.RowModel.GetColumn(myCaretPosition);
      switch (column.Type)
      {
        case ColumnType.DOCUMENT_CHAR:
        case ColumnType.VIRTUAL_SPACE:
          if (myCaretPhase)
          {
            IEditorBrush brush = painter.Graphics.GetBrush(myTextControl.CaretColor);
            painter.FillRect(rect, brush);
          }
          break;
        default:
          return;
      }
    }

    /// <summary>
    /// Grows the rectangle by one unit on every side. (10,20,5,15) becomes (9,19,7,17).
    /// </summary>
    private static Rect CaretRectAroundEmbeddedObject(Rect rect)
    {
      return new Rect(rect.Left - new Width(1), rect.Top - new Height(1), rect.Width + new Width(2), rect.Height + new Height(2));
    }

    /// <summary>
    /// Starts from the full cell rectangle of the caret position. When the caret line is within the
    /// row model, it narrows the rectangle to a 2-unit bar at the cell's left edge.
    /// </summary>
    public Rect GetCaretRect()
    {
      Rect rowRect = myTextControl.VisualToCanvasRect(myCaretPosition);

      if (myCaretPosition.Line >= Int32<TextControlLine>.O && myCaretPosition.Line < myTextControl.DocumentModel.RowModel.GetRowCount())
      {
        myTextControl.DocumentModel.RowModel.GetColumn(myCaretPosition);
        const int size = 2;
        rowRect = new Rect(rowRect.Left, rowRect.Top, new Width(size), rowRect.Height);
      }
      return rowRect;
    }

    /// <summary>
    /// Per visible row, finds the columns inside the bounds, skips leading columns that have no
    /// document offset, and positions the line painter on the markup. It then walks the columns.
    /// When GoToOffset returns true, painting is skipped and the current run keeps growing. When it
    /// returns false, the run from leftX to that column is painted.
    /// </summary>
    private void PaintLines(
      int firstRow, int firstNoncoveredRow,
      TextControlCanvas canvas, Rect bounds,
      IEditorPainter painter,
      ILinePainter linePainter)
    {


      ITextControlDocumentModel model = myTextControl.DocumentModel;
      TextControlMarkup markup = model.Markup;
      
      for (int rowNo = firstRow; rowNo < firstNoncoveredRow; rowNo++)
      {
        IRow row = myTextControl.DocumentModel.GetRow(rowNo);

        Int32<TextControlColumn> firstNoncoveredColumn, firstColumn;
        canvas.GetColumnsInBounds(bounds, row, out firstColumn, out firstNoncoveredColumn);

        // A negative column end means no column of this row lies in the bounds. Only the invisible
        // end-of-line is offered to the painter.
        if (firstNoncoveredColumn < Int32<TextControlColumn>.O)
        {
          linePainter.PaintInvisibleEOL(row, bounds, painter);
          continue;
        }

        Y topY = canvas.GetRowY(row);
        Y baselineY = canvas.GetRowBaseline(row);
        Height lineHeight = canvas.GetRowHeight(row);
        X leftBound = bounds.Left;

        int reStartOffset;
        // Moves firstColumn and leftBound past columns that have no document offset. If that
        // consumes the whole visible range, the row is treated as holding only an end-of-line.
        SkipUntilChar(firstNoncoveredColumn, row, canvas, ref firstColumn, ref leftBound, out reStartOffset);
        if (firstColumn == firstNoncoveredColumn)
        {
          linePainter.PaintInvisibleEOL(row, bounds, painter);
          continue;
        }

        int offset = row.GetDocumentOffset(firstColumn);
        X leftBoundCorrection = canvas.GetColumnX(row, firstColumn);
        X leftX;

        // Primes the painter at the previous offset so its state matches the markup in effect
        // before the first visible character. If that state continues and the painter does not
        // need exact columns, the run may start at the left edge of the bounds.
        if (offset > 0)
        {
          linePainter.GoToOffset(markup, offset - 1, true);
          if (linePainter.GoToOffset(markup, offset, true) && !linePainter.NeedExactColumns)
            leftX = X.Min(leftBound, leftBoundCorrection);
          else
            leftX = leftBoundCorrection;
        }
        else
        {
          linePainter.GoToOffset(markup, offset, true);
          leftX = leftBoundCorrection;
        }

        Int32<TextControlColumn> colIter, lastColumn;
        // Stops at whichever comes first, the bounds' edge or the row's end-of-line column.
        // Columns beyond that are handled after the loop.
        for (lastColumn = Int32<TextControlColumn>.Min(firstNoncoveredColumn, row.GetEOLColumnIndex()), colIter = firstColumn;
          colIter < lastColumn; colIter++) // process visible columns of a row
        {
          Column colInfo = row.GetColumn(colIter);
          X xPosition = canvas.GetColumnX(row, colIter);

          switch (colInfo.Type)
          {
            case ColumnType.VIRTUAL_SPACE:
              break;

            case ColumnType.DOCUMENT_CHAR:
              int go = colInfo.Offset;
              bool skip = linePainter.GoToOffset(markup, go, false);
              if (skip) break; // speedup for filling background     
              linePainter.DoPaint(painter, topY, baselineY, leftX, xPosition, lineHeight);
              leftX = xPosition;
              break;

            default:
              Logger.Fail("Choice unexpected.");
              break;
          }
        }

        // determine last x position in the row
        var rowWidth = canvas.GetRowWidth(row);
        X eolX = X.Zero + rowWidth;

        // process currently clicked (reaching beyond the text) columns of a row
        bool skippedToEnd = false;
        // When the visible range reaches the end of the line, the painter is moved to the row's
        // end offset. A run it closes there is painted up to the end-of-line X.
        if (firstNoncoveredColumn >= row.GetEOLColumnIndex())
        {
          skippedToEnd = true;
          if (!linePainter.GoToOffset(markup, row.EndOffset, false))
          {
            linePainter.DoPaint(painter, topY, baselineY, leftX, eolX, lineHeight);
            leftX = eolX;
          }
        }
        else
        {
          // Otherwise the painter is only advanced to the first column past the bounds, so the
          // last run's state is current for the final DoPaint.
          Column lastColumnInfo = row.GetColumn(firstNoncoveredColumn);
          switch (lastColumnInfo.Type)
          {
            case ColumnType.DOCUMENT_CHAR:
              int off = lastColumnInfo.Offset;
              linePainter.GoToOffset(markup, off, false);

              break;

            case ColumnType.VIRTUAL_SPACE:
              break;
          }
        }

        // Only painters that extend beyond the end of the line, and only when the bounds reach it,
        // paint to the bounds' right edge. Either way the last run is cut at bounds.Right.
        X afterLastColumnX = linePainter.ShouldExtendBeyondEOL && skippedToEnd 
          ? bounds.Right : eolX;
        X rightX = X.Min(bounds.Right, afterLastColumnX);
        linePainter.DoPaint(painter, topY, baselineY, leftX, rightX, lineHeight);

      }

    }

    /// <summary>
    /// Advances firstColumn while the column has a negative document offset, moving leftBound to
    /// each new column's X. If no offset is found, reStartOffset comes from the first column past
    /// the range: the character's offset, or the row's end offset for virtual space.
    /// </summary>
    private static void SkipUntilChar(
      Int32<TextControlColumn> firstNoncoveredColumn, IRow compositeRow, ITextControlCanvas canvas,
      ref Int32<TextControlColumn> firstColumn, ref X leftBound, out int reStartOffset)
    {
      reStartOffset = -1;
      while (firstColumn < firstNoncoveredColumn && (reStartOffset = compositeRow.GetDocumentOffset(firstColumn)) < 0)
      {
        firstColumn++;
        leftBound = canvas.GetColumnX(compositeRow, firstColumn);
      }
      if (reStartOffset < 0)
      {
        var column = compositeRow.GetColumn(firstNoncoveredColumn);
        switch (column.Type)
        {
          case ColumnType.DOCUMENT_CHAR:
            reStartOffset = column.Offset;
            break;
          case ColumnType.VIRTUAL_SPACE:
            reStartOffset = compositeRow.EndOffset;
            break;
          default:
            break;
        }
      }
    }

    /// <summary>
    /// Skipped while the pane is updating bounds. UpdateScrollBars itself calls
    /// UpdateControlBounds, and this avoids re-entering it from a resize that call may cause.
    /// </summary>
    private void OnResize(object sender, EventArgs e)
    {
      if (!myPane.myIsUpdatingBounds)
        UpdateScrollBars();

      Invalidate();
    }

    /// <summary>
    /// Must run once after construction. Until it does, Actions returns null and the scroll bars
    /// have not been sized.
    /// </summary>
    public void Init()
    {
      Resize += OnResize;
      UpdateScrollBars();
      myTextControlActions = new TextControlActions(myTextControl);
    }


    /// <summary>
    /// Invalidates the old caret area in the off phase and the new one in the on phase, so the
    /// caret appears at once at its new place. In virtual-space mode a caret beyond the extent
    /// width widens the scroll range.
    /// </summary>
    internal void PositionCaret(TextControlLineColumn visualPosition)
    {
      if (!myCaretPosition.Equals(visualPosition))
      {
        Rect oldCaretRect = GetCaretRect();
        myCaretPosition = visualPosition;
        Rect newCaretRect = GetCaretRect();

        myCaretPhase = false;
        Invalidate(GetControlRectangle(oldCaretRect));
        myCaretPhase = true;
        Invalidate(GetControlRectangle(newCaretRect));

        if (myTextControl.DocumentModel.IsVirtualSpace)
        {
          if (myTextControl.VisualToCanvas(myCaretPosition).X - X.Zero > myTextControl.Canvas.GetExtentWidth())
            UpdateScrollBars();
        }
      }
    }

    /// <summary>
    /// Stores the position without invalidating anything. The repaint for a document change comes
    /// through UpdateCanvas.
    /// </summary>
    internal void SetCaretPositionOnDocumentChange(TextControlLineColumn visualPosition)
    {
      myCaretPosition = visualPosition;
      myCaretPhase = true;
    }

    /// <summary>
    /// Converts canvas coordinates to client coordinates by subtracting the scroll offset,
    /// truncating to int. Canvas (110,520,2,16) with scroll (100,500) becomes (10,20,2,16).
    /// </summary>
    private System.Drawing.Rectangle GetControlRectangle(Rect canvasRect)
    {
      return new System.Drawing.Rectangle((int)(canvasRect.Left.Value - myScrollingPosition.X),
                     (int)(canvasRect.Top.Value - myScrollingPosition.Y),
        (int)(canvasRect.Width.Value),
        (int)(canvasRect.Height.Value));
    }

    IEnumerable<IDataRule> IDataRuleProvider.GetDataRules()
    {
      return myDataRules;
    }

    public void UpdateCanvas(CanvasUpdateArgs args)
    {
      // Runs through the callback merger so the update happens only when an unguarded callback is
      // allowed.
      myUnguardedCallbacks.ExpectUnguardedCallback(() =>
                                                     {
                                                       // Computed with the offset in effect before
                                                       // UpdateScrollBars. If clamping moves that offset,
                                                       // UpdateScrollBars refreshes the whole control
                                                       // itself.
                                                       var invalidRectangle = GetControlRectangle(args.invalidRect);
                                                       UpdateScrollBars();
                                                       Invalidate(invalidRectangle);
                                                     }
      );
    }

    public TextControlActions Actions
    { get { return myTextControlActions; } }

    public ITextControlScrolling ScrollingModel
    {
      get
      {
        return myScrollingModel;
      }
    }

    /// <summary>
    /// Mouse messages first fire the text control's signals, and the base handles them only when no
    /// listener marked them handled. Every message in the keyboard range fires the keyboard signal
    /// and still reaches the base. Exceptions are logged silently so they do not escape into the
    /// message loop.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      try
      {
        var id = (WindowsMessages)m.Msg;
        switch (id)
        {
          case WindowsMessages.WM_MOUSEMOVE:
            if (!FireMouseMessage(ref m, myTextControl.Window.MouseMove))
            {
              base.WndProc(ref m);
            }
            break;
          case WindowsMessages.WM_LBUTTONDOWN:
          case WindowsMessages.WM_RBUTTONDOWN:
            if (!FireMouseMessage(ref m, myTextControl.Window.MouseDown))
            {
              base.WndProc(ref m);
            }
            break;
          case WindowsMessages.WM_LBUTTONUP:
          case WindowsMessages.WM_RBUTTONUP:
            if (!FireMouseMessage(ref m, myTextControl.Window.MouseUp))
            {
              base.WndProc(ref m);
            }
            break;

          default:
            if (id >= WindowsMessages.WM_KEYDOWN && id <= WindowsMessages.WM_UNICHAR)
            {
              myTextControl.Window.Keyboard.Fire(new EventArgs<ITextControl>(myTextControl));
            }
            base.WndProc(ref m);
            break;
        }
      }
      catch (Exception e)
      {
        Logger.LogExceptionSilently(e);
      }
    }

    private bool FireMouseMessage(ref Message m, ISignal<TextControlMouseEventArgs> evt)
    {
      // For these mouse messages LParam packs the client coordinates, which are converted to
      // screen coordinates for the event args.
      var screenPosition = User32Dll.Helpers.ClientToScreen(Handle, (Point)(POINT)m.LParam);
      var args = new TextControlMouseEventArgs(myTextControl, screenPosition);
      evt.Fire(args);
      return args.IsHandled;
    }

    [NotNull]
    public TextControlImpl TextControl
    {
      get
      {
        return myTextControl;
      }
    }

    /// <summary>
    /// The document model or its markup may be null, and the nested IfNotNull calls skip the
    /// foreground update in that case. The painters are rebuilt so they pick up the new scheme.
    /// </summary>
    public void ApplySchemeColors(TextControlScheme scheme)
    {
      BackColor = scheme.Attributes.BackgroundColor;
      GeneralUtil.IfNotNull(GeneralUtil.IfNotNull(myTextControl.DocumentModel, model => model.Markup), markup =>
          {
            markup.SetDefaultForegroundColor(scheme.Attributes.Color);
            return true;
          });

      myBackgroundPainter = new BackgroundPainter(myTextControl);
      myUnderlinePainter = new UnderlinePainter(myTextControl);
    }

    /// <summary>
    /// Scrolling model tied to its owner's private scroll state. ScrollTo writes the position, and
    /// OnVisualAreaChange publishes the viewport derived from it.
    /// </summary>
    class MyScrollingModel : TextControlScrollingBase
    {
      private readonly CanvasControl myOwner;
      private readonly IShellLocks myLocks;
      public MyScrollingModel(CanvasControl owner, IShellLocks locks)
        : base(owner.myTextControl)
      {
        myOwner = owner;
        myLocks = locks;
      }

      /// <summary>
      /// Clamps the target to 0..scrolling width and 0..canvas height. (-5, 3000) with a height of
      /// 2500 becomes (0, 2500). It then sets the bars and runs UpdateByScrolling, which may clamp
      /// further through UpdateScrollBars.
      /// </summary>
      public override void ScrollTo(PointEx canvasPosition)
      {
          myOwner.myUnguardedCallbacks.ExpectUnguardedCallback(() =>
          {
              float x = canvasPosition.X.Value;
              float y = canvasPosition.Y.Value;
              if (x < 0)
              {
                  x = 0;
              }
              if (x > myOwner.GetScrollingWidth())
              {
                  x = myOwner.GetScrollingWidth();
              }
              if (y < 0)
              {
                  y = 0;
              }
              if (y > myOwner.GetVisualCanvasHeight().Value)
              {
                  y = myOwner.GetVisualCanvasHeight().Value;
              }
              myOwner.myScrollingPosition = new PointF(x, y);

              SetScrollBar((int)x, myOwner.myHScrollBar);
              SetScrollBar((int)y, myOwner.myVScrollBar);
              myOwner.UpdateByScrolling();
          }
           );
      }

      /// <summary>
      /// Requests are merged, so a burst of scroll changes publishes the viewport once. The
      /// published rectangle starts at the scroll offset and is the control's size. The published
      /// range runs from the character nearest its top-left to the one nearest its bottom-right.
      /// </summary>
      internal void OnVisualAreaChange()
      {
          myOwner.myUnguardedCallbacks.ExecuteOrQueueOrMerge("OnVisualAreaChange", () => 
          {
          Action action = () =>
            {
              Rect rect = new Rect(new PointEx(myOwner.myScrollingPosition), new Graphics.Size(new Width(myOwner.Width), new Height(myOwner.Height)));
              ViewportRect.SetValue(rect, myReadonly);
              
              ViewportRange.SetValue(TextControlPosRange.FromTextControlLineCol(TextControl,
                new TextControlLineColumnRange(
              myOwner.myTextControl.CanvasToNearestVisual(new PointEx(myOwner.myScrollingPosition)),
                                     myOwner.myTextControl.CanvasToNearestVisual(new PointEx(myOwner.myScrollingPosition) + 
                                                new Width(myOwner.Width) + new Height(myOwner.Height)))), myReadonly);

              // The visible-area change is recorded inside a text-control change, which the using
              // block ends after the assignment.
              using (myOwner.myTextControl.StartChange())
                  myOwner.myTextControl.CurrentChange.VisibleAreaChange = this;
            };
              myLocks.ExecuteWithReadLock(action);
            });

       }
    }
  }

}
