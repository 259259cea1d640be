/*
 * Assembles a standalone WinForms text editor from a document, a scheme and shared services, and
 * tears it down through one lifetime. The constructor builds the pane first, takes the canvas
 * graphics from it for the document model, then creates caret, selection and window models and
 * subscribes them to document model changes. Document edits come back through the change manager
 * into Execute, which collects a TextControlChange while the document model updates; MyChanger
 * scopes let code group its own updates into one fired change. The rest maps positions between
 * document offsets, visual line and column, canvas, control and screen points, and exposes scheme
 * values.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.UI.Icons;
using JetBrains.UI.WindowManagement;
using JetBrains.TextControl.Actions;
using JetBrains.TextControl.Actions.Adapters;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.impl;
using JetBrains.TextControl.Markup;
using Size = JetBrains.TextControl.Graphics.Size;

namespace JetBrains.TextControl.Impl
{
  public class TextControlImpl : UserDataHolder, IWinFormTextControl
  {
    private readonly TextControlPane myTextControlPane;
    private readonly TextControlDocumentModelImpl myDocumentModel;
    private readonly CaretModelImpl myCaretModel;
    private readonly SelectionModelImpl mySelectionModel;
    [NotNull] private readonly IDocument myDocument;
    private TextControlScheme myScheme;
    /// <summary>
    /// Defined from the eternal lifetime, so it ends only when Dispose terminates it; pane
    /// disposal, the document model, the change provider registration and the BeforeDispose firing
    /// all hang off it.
    /// </summary>
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Lifetime =
      (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(EternalLifetime.Instance);
    /// <summary>
    /// Starts as an empty delegate so the disposal action can invoke it without a null check when
    /// nobody has subscribed.
    /// </summary>
    private EventHandler<EventArgs<ITextControl>> myDisposing = delegate { };
    /// <summary>
    /// Moves from NotDisposed to Disposing to Done inside the disposal action; IsDisposed is true
    /// only at Done, so BeforeDispose handlers still see the control as not disposed.
    /// </summary>
    private IsDisposedState myIsDisposed;
    /// <summary>
    /// Non-null only while a change is being collected, either inside Execute or inside the
    /// outermost MyChanger scope.
    /// </summary>
    private TextControlChange myCurrentChange;
    private readonly WindowModelImpl myWindowModel;
    private readonly ITextControlCoords myCoords;
    private readonly TextControlTypingHandlers myTextControlTypingHandlers;
    private readonly DocumentChangeManager myDocumentChangeManager;
    private readonly ChangeManager myChangeManager;

    [Obsolete("Don't use the ctor directly, call TextControlManager.CreateTextControl(new CreateWinFormsTextControl()) instead.")]
    public TextControlImpl(IDocument document, [NotNull] IEditorGraphicsProvider graphicsProvider, TextControlScheme scheme,
      WindowFrame frame, IShellLocks locks, StandaloneTextControlImmanentHighlighters immanentHighlighters,
      TextControlTypingHandlers textControlTypingHandlers,
      StandaloneTextControlWin32Adapter standaloneTextControlWin32Adapter, DocumentChangeManager documentChangeManager,
      ChangeManager changeManager, IDocumentMarkupManager documentMarkupManager,
      IHighlighterCustomization highlighterCustomization, DefaultTextControlSchemeManager defaultTextControlSchemeManager,
      IHighlightingAttributeRegistry highlightingAttributeRegistry,
      IThemedIconManager iconman, ISyntaxHighlighting syntaxHighlighting = null)
    {
      if (graphicsProvider == null) throw new ArgumentNullException("graphicsProvider");
      myDocument = document;
      myCoords = new TextControlCoords(new StandaloneTextControlCoordinateConversion(this));
      myScheme = scheme;
      // Copied once from the scheme; assigning a new Scheme or calling ApplySchemeColors later
      // does not change it.
      IsViewer = myScheme.ReadOnly;
      myChangeManager = changeManager;
      myTextControlTypingHandlers = textControlTypingHandlers;
      myDocumentChangeManager = documentChangeManager;

      // The pane must exist before the document model, which takes its graphics from the pane's
      // canvas control a few steps below.
      myTextControlPane = new TextControlPane(this, graphicsProvider, standaloneTextControlWin32Adapter,
        myTextControlTypingHandlers, locks, documentMarkupManager, highlighterCustomization, defaultTextControlSchemeManager,
        iconman);

      // Registered on the lifetime before anything else; the IsDisposed check skips the call if
      // the pane was already disposed by other means.
      Lifetime.AddAction(delegate
                           {
                             if (!myTextControlPane.IsDisposed)
                             {
                               myTextControlPane.Dispose();
                             }
                           });

      myWindowModel = new WindowModelImpl(this, frame, locks);

      IEditorGraphics myCanvasGraphics = myTextControlPane.CanvasControl.EditorGraphics;

      Lifetime.Add(myDocumentModel = new TextControlDocumentModelImpl(this, document, myCanvasGraphics, locks,
        documentMarkupManager, highlightingAttributeRegistry, syntaxHighlighting));
      // Caret and selection are created after the document model because both need this control
      // and the highlighters, and before the pane's Init call.
      myCaretModel = new CaretModelImpl(this, immanentHighlighters, locks, documentMarkupManager);

      mySelectionModel = new SelectionModelImpl(this, immanentHighlighters, documentMarkupManager, locks);

      myTextControlPane.Init();

      // Each of these three receives document model change notifications, so caret, canvas and
      // selection can follow edits.
      myDocumentModel.AddDocumentModelChangeListener(myCaretModel);
      myDocumentModel.AddDocumentModelChangeListener(myTextControlPane.CanvasControl);
      myDocumentModel.AddDocumentModelChangeListener(mySelectionModel);

      // Registering as a change provider with a dependency on the document change manager is what
      // lets Execute receive DocumentChange entries for this document.
      myChangeManager.RegisterChangeProvider(Lifetime, this);
      myChangeManager.AddDependency(this, documentChangeManager);
      if (syntaxHighlighting is IChangeProvider)
        myChangeManager.AddDependency(this, (IChangeProvider) syntaxHighlighting);
      // NOTE We have to call first highlighters request here to make all required initialization.
      HighlighterAttributes _;
      if (syntaxHighlighting != null)
        syntaxHighlighting.GetAttributesForOffset(this, 0, out _);

      // The state check makes a second run a no-op; the state is Disposing while BeforeDispose
      // handlers run through Logger.Catch, then set to Done.
      Lifetime.AddAction(delegate
                           {
                             if (myIsDisposed != IsDisposedState.NotDisposed)
                               return;
                             myIsDisposed = IsDisposedState.Disposing;
                             Logger.Catch(() => myDisposing(this, new EventArgs<ITextControl>(this)));
                             myIsDisposed = IsDisposedState.Done;
                           });
    }

    /// <summary>
    /// Replaces whatever change was current without firing it, so callers first check that no
    /// change is open.
    /// </summary>
    private void InitiateChange()
    {
      myCurrentChange = new TextControlChange(this);
    }

    internal TextControlChange CurrentChange
    {
      get { return myCurrentChange; }
    }

    /// <summary>
    /// Requires an open change; it is fired only if something was recorded, then cleared so a later
    /// scope can start a new one.
    /// </summary>
    private void FinishChange()
    {
      myCurrentChange.FireIfNotEmpty();
      myCurrentChange = null;
    }

    /// <summary>
    /// Scopes nest: only the scope that found no open change finishes it. For example, an outer
    /// scope opens a change, an inner scope reuses it, disposing the inner does nothing, and
    /// disposing the outer fires the combined change.
    /// </summary>
    internal IDisposable StartChange()
    {
      return new MyChanger(this);
    }

    /// <summary>
    /// Called by the change manager with all changes of one step; changes to other documents are
    /// ignored and give null. The document model update records into a fresh change, which is
    /// returned to the change manager when non-empty rather than fired here.
    /// </summary>
    public object Execute(IChangeMap changeMap)
    {
      DocumentChange change = changeMap.GetChange<DocumentChange>(myDocumentChangeManager);
      if (change != null && change.Document == myDocument)
      {
        InitiateChange();
        myDocumentModel.DocumentChanged(change);
        TextControlChange result;
        result = myCurrentChange.IsEmpty ? null : myCurrentChange;
        myCurrentChange = null;
        return result;
      }
      return null;
    }

    public void EmulateTyping(char c)
    {
      myTextControlTypingHandlers.Type(this, c);
    }

    /// <summary>
    /// Every position counts as inside the text view.
    /// </summary>
    public bool IsPositionInTextView(ITextControlPos position)
    {
      return true;
    }

    public event EventHandler<EventArgs<ITextControl>> BeforeDispose
    {
      add { myDisposing += value; }
      remove { myDisposing -= value; }
    }

    public void EmulateEnter()
    {
      // Runs the Enter action through the action manager; if the action is not available, nothing
      // happens.
      var manager = PlatformObsoleteStatics.Instance.Components.ActionManager();
      manager.ExecuteActionIfAvailable("TextControl.Enter");
    }

    /// <summary>
    /// No batching: the returned cookie does nothing on dispose.
    /// </summary>
    public IDisposable GetUpdateCookie(string description)
    {
      return Disposable.Empty;
    }

    public CanvasControl InternalCanvasControl
    {
      get { return myTextControlPane.CanvasControl; }
    }

    public Control ContentControl
    {
      get { return myTextControlPane; }
    }

    public ITextControlDocumentModel DocumentModel
    {
      get { return myDocumentModel; }
    }

    public IDocumentMarkup Markup
    {
      get { return myDocumentModel.Markup.MarkupModel; }
    }

    public ITextControlScrolling Scrolling
    {
      get { return myTextControlPane.CanvasControl.ScrollingModel; }
    }

    public ITextControlCaret Caret
    {
      get { return myCaretModel; }
    }

    public ITextControlSelection Selection
    {
      get { return mySelectionModel; }
    }

    public IRowModel RowModel
    {
      get { return myDocumentModel.RowModel; }
    }

    public ITextControlCanvas Canvas
    {
      get { return myDocumentModel.Canvas; }
    }

    /// <summary>
    /// Strict mapping: a Y outside the rows or an X outside the row's columns gives a default
    /// TextControlLineColumn instead of a clamped one.
    /// </summary>
    internal TextControlLineColumn CanvasToVisual(PointEx canvasPosition)
    {
      TextControlCanvas canvas = myDocumentModel.Canvas;

      var line = canvas.GetRowContaining(canvasPosition.Y);

      if (line < (Int32<TextControlLine>) 0 || line >= myDocumentModel.RowModel.GetRowCount())
        return new TextControlLineColumn();
      IRow row = myDocumentModel.RowModel.GetRow(line);
      var column = canvas.GetColumnContaining(row, canvasPosition.X);
      if (column < (Int32<TextControlColumn>) 0 || column >= row.GetColumnCount())
        return new TextControlLineColumn();
      return new TextControlLineColumn(line, column);
    }

    /// <summary>
    /// Clamped mapping: Y above the text gives row 0, Y below the last row gives that row's EOL
    /// column, and an empty document gives the default value. X is clamped to 0..column count, so
    /// on a row with 10 columns a point far to the right maps to column 10, one past the last
    /// column.
    /// </summary>
    public TextControlLineColumn CanvasToNearestVisual(PointEx canvasPosition)
    {
      TextControlCanvas canvas = myDocumentModel.Canvas;

      var line = canvas.GetRowContaining(canvasPosition.Y);
      if (line < (Int32<TextControlLine>) 0)
        line = (Int32<TextControlLine>) 0;
      if (line >= myDocumentModel.RowModel.GetRowCount())
      {
        int lineIndex = myDocumentModel.GetRowCount() - 1;
        if (lineIndex < 0)
          return new TextControlLineColumn();
        IRow row2 = myDocumentModel.GetRow(lineIndex);
        return new TextControlLineColumn((Int32<TextControlLine>)lineIndex, row2.GetEOLColumnIndex());
      }
      else
      {
        IRow row = myDocumentModel.RowModel.GetRow(line);
        var column = canvas.GetColumnContaining(row, canvasPosition.X);
        if (column < (Int32<TextControlColumn>) 0)
          column = (Int32<TextControlColumn>) 0;
        else if (column > row.GetColumnCount()) column = row.GetColumnCount();
        return new TextControlLineColumn(line, column);
      }
    }

    public IDocument Document
    {
      get { return myDocument; }
    }

    public bool IsDisposed
    {
      get { return myIsDisposed == IsDisposedState.Done; }
    }

    public void Dispose()
    {
      Lifetime.Terminate();
    }

    internal CanvasControl CanvasControl
    {
      get { return myTextControlPane.CanvasControl; }
    }

    /// <summary>
    /// Offsets inside the row map to their column; an offset at or after the row end maps to the
    /// EOL column plus the virtual delta, so an EOL column of 12 with delta 3 gives column 15.
    /// </summary>
    internal TextControlLineColumn TranslateDocOffsToTextControlPos(
      DocOffsetAndVirtual logicalPosition)
    {
      IRowModel rowModel = myDocumentModel.RowModel;
      int offset = logicalPosition.Offset;
      var lineNumber = rowModel.GetRowIndex(offset);
      IRow row = rowModel.GetRow(lineNumber);
      Int32<TextControlColumn> columnIndex;
      if (offset >= row.EndOffset)
      {
        columnIndex = row.GetEOLColumnIndex() + logicalPosition.TextControlVirtualDelta;
      }
      else
      {
        columnIndex = row.GetColumnByOffset(offset);
      }
      return new TextControlLineColumn(lineNumber, columnIndex);
    }

    /// <summary>
    /// Inverse of TranslateDocOffsToTextControlPos. A negative line throws, while a line past the
    /// end is moved to the last row keeping its column.
    /// </summary>
    internal DocOffsetAndVirtual TranslateTextControlToDoc(TextControlLineColumn visualPosition)
    {
      IRowModel rowModel = myDocumentModel.RowModel;
      if (visualPosition.Line < (Int32<TextControlLine>) 0)
      {
        throw new InvalidOperationException("Line number must be nonnegative.".FormatEx());
      }
      if (visualPosition.Line >= rowModel.GetRowCount())
      {
        visualPosition = new TextControlLineColumn(rowModel.GetRowCount().Minus1(), visualPosition.Column);
      }
      IRow row = rowModel.GetRow(visualPosition.Line);
      Column column = row.GetColumn(visualPosition.Column);
      // A document character gives its offset with zero delta; virtual space at or beyond EOL
      // gives the row end offset with delta column minus EOL column, so column 15 with EOL column
      // 12 gives delta 3. Any other column kind throws.
      switch (column.Type)
      {
        case ColumnType.DOCUMENT_CHAR:
          return new DocOffsetAndVirtual(column.Offset, (Int32<TextControlColumn>) 0);
        case ColumnType.VIRTUAL_SPACE:
          switch (column.VirtualSpaceType)
          {
            case VirtualSpaceType.EOL:
            case VirtualSpaceType.BEYOND_EOL:
              return new DocOffsetAndVirtual(row.EndOffset, visualPosition.Column - row.GetEOLColumnIndex());
            default:
              throw new InvalidOperationException("Unexpected column virtual space type.".FormatEx());
          }
        default:
          throw new InvalidOperationException("Unexpected column type.".FormatEx());
      }
    }

    public TextControlScheme Scheme
    {
      get { return myScheme; }
      set { myScheme = value; }
    }

    /// <summary>
    /// An empty document maps to the origin; otherwise the line is passed to the row model without
    /// a range check, unlike VisualToCanvasRect.
    /// </summary>
    internal PointEx VisualToCanvas(TextControlLineColumn visualPosition)
    {
      ITextControlCanvas canvas = myDocumentModel.Canvas;
      if (myDocumentModel.GetRowCount() == 0)
      {
        return PointEx.ORIGIN;
      }
      IRow row = myDocumentModel.RowModel.GetRow(visualPosition.Line);
      Y y = canvas.GetRowY(row);
      X x = canvas.GetColumnX(row, visualPosition.Column);
      return new PointEx(x, y);
    }

    /// <summary>
    /// Subtracting the viewport's top-left turns canvas coordinates into control coordinates:
    /// canvas X 500 with viewport left 120 gives 380. ControlToCanvas adds the same offsets back.
    /// </summary>
    internal PointF VisualToControl(TextControlLineColumn visualPosition)
    {
      PointEx canvas = VisualToCanvas(visualPosition);
      Rect viewportRect = Scrolling.ViewportRect.Value;
      var x = canvas.X;
      return new PointF(x.Value - viewportRect.Left.Value, canvas.Y.Value - viewportRect.Top.Value);
    }

    internal PointEx ControlToCanvas(PointF point)
    {
      var viewportRect = Scrolling.ViewportRect.Value;
      return new PointEx(new X(point.X + viewportRect.Left.Value), new Y(point.Y + viewportRect.Top.Value));
    }

    internal Point ControlToScreen(Point point)
    {
      return CanvasControl.PointToScreen(point);
    }

    internal Point ScreenToControl(Point point)
    {
      return CanvasControl.PointToClient(point);
    }

    /// <summary>
    /// The float control point is rounded to whole pixels before WinForms converts it to screen
    /// coordinates.
    /// </summary>
    internal Point VisualToScreen(TextControlLineColumn visualPosition)
    {
      return CanvasControl.PointToScreen(Point.Round(VisualToControl(visualPosition)));
    }

    /// <summary>
    /// The rectangle spans one cell: from the column's X to the next column's X, with the next
    /// column capped at the column count so the last column ends at the row's end column. An empty
    /// document gives an empty rect at the origin, an out-of-range line gives Rect.EMPTY.
    /// </summary>
    internal Rect VisualToCanvasRect(TextControlLineColumn visualPosition)
    {
      ITextControlCanvas canvas = myDocumentModel.Canvas;
      if (myDocumentModel.GetRowCount() == 0)
      {
        return new Rect(PointEx.ORIGIN, Size.EMPTY);
      }
      if (visualPosition.Line < (Int32<TextControlLine>) 0 ||
          visualPosition.Line >= myDocumentModel.RowModel.GetRowCount())
      {
        return Rect.EMPTY;
      }
      IRow row = myDocumentModel.RowModel.GetRow(visualPosition.Line);
      Y rowY = canvas.GetRowY(row);
      X templateXcoefficient = canvas.GetColumnX(row, visualPosition.Column);
      var endOfCellBorderX = canvas.GetColumnX(row,
        Int32<TextControlColumn>.Min(visualPosition.Column + (Int32<TextControlColumn>) 1,
          row.GetColumnCount()));
      return new Rect(templateXcoefficient, rowY, endOfCellBorderX - templateXcoefficient, canvas.GetRowHeight(row));
    }

    /// <summary>
    /// The canvas is updated first, then the error stripe with the same arguments when the pane has
    /// one.
    /// </summary>
    internal void UpdateCanvas(ref CanvasUpdateArgs args)
    {
      myTextControlPane.CanvasControl.UpdateCanvas(args);
      if (myTextControlPane.ErrorStripeControl != null)
        myTextControlPane.ErrorStripeControl.UpdateCanvas(ref args);
    }

    public TextControlActions Actions
    {
      get { return myTextControlPane.CanvasControl.Actions; }
    }

    /// <summary>
    /// Acts only when the caret sits in virtual space beyond EOL; at EOL itself or on a real
    /// character it returns. It inserts as many spaces at the row end as the caret is past the EOL
    /// column, so caret column 15 with EOL column 12 inserts 3 spaces, then moves the caret back to
    /// the same line and column.
    /// </summary>
    public void FillVirtualSpaceUntilCaret()
    {
      TextControlLineColumn location = ((ITextControlCaret) myCaretModel).Position.Value.ToTextControlLineColumn();
      Column column = RowModel.GetColumn(location);
      if (column.Type != ColumnType.VIRTUAL_SPACE) return;

      switch (column.VirtualSpaceType)
      {
          case VirtualSpaceType.BEYOND_EOL:
          break;
          default:
          return;
      }

      IRow row = RowModel.GetRow(location.Line);
      Int32<TextControlColumn> spaceToFill = location.Column - row.GetEOLColumnIndex();
      Document.InsertText(row.EndOffset, new string(' ', (int)spaceToFill));
      myCaretModel.MoveTo(location, CaretVisualPlacement.DontScrollIfVisible);
    }

    public ITextControlWindow Window
    {
      get { return myWindowModel; }
    }

    public Color CaretColor
    {
      get { return myScheme.CaretColor; }
    }

    public bool IsViewer { get; set; }

    public int TabSize
    {
      get { return myScheme.TabSize; }
    }

    public bool IsVirtualSpace
    {
      get { return myScheme.IsVirtualSpace; }
    }

    public TextAttributes DefaultAttributes
    {
      get { return myScheme.Attributes; }
    }

    public bool CaretRow
    {
      get { return myScheme.HighlightCurrentLine; }
    }

    public ErrorStripeIndicatorState ErrorStripeIndicatorState
    {
      get
      {
        // Without an error stripe the state reads as Unset, and the setter does nothing.
        return myTextControlPane.ErrorStripeControl == null
                 ? ErrorStripeIndicatorState.Unset
                 : myTextControlPane.ErrorStripeControl.ErrorStripeDocument.ErrorStripeIndicatorState.Value;
      }
      set
      {
        if (myTextControlPane.ErrorStripeControl != null)
          myTextControlPane.ErrorStripeControl.ErrorStripeDocument.ErrorStripeIndicatorState.Value = value;
      }
    }

    public ITextControlCoords Coords
    {
      get { return myCoords; }
    }

    Lifetime ITextControl.Lifetime
    {
      get { return Lifetime; }
    }

    public override string ToString()
    {
      return string.Format("StandaloneTextControl({0})", Document.Moniker);
    }

    /// <summary>
    /// Stores the scheme, passes its colors to the pane and repaints the pane with its child
    /// controls; IsViewer keeps its old value.
    /// </summary>
    public void ApplySchemeColors(TextControlScheme scheme)
    {
      myScheme = scheme;
      myTextControlPane.ApplySchemeColors(scheme);
      myTextControlPane.Invalidate(true);
    }

    /// <summary>
    /// myDoFinish records whether this scope opened the change, so that only the opening scope
    /// fires and clears it on Dispose.
    /// </summary>
    private class MyChanger : IDisposable
    {
      private readonly TextControlImpl myTextControlImpl;
      private readonly bool myDoFinish;

      public MyChanger(TextControlImpl textControlImpl)
      {
        myTextControlImpl = textControlImpl;
        if (myTextControlImpl.myCurrentChange == null)
        {
          myTextControlImpl.InitiateChange();
          myDoFinish = true;
        }
        else
          myDoFinish = false;
      }

      #region IDisposable Members

      public void Dispose()
      {
        if (myDoFinish)
          myTextControlImpl.FinishChange();
      }

      #endregion
    }
  }

  /// <summary>
  /// Background of a text run, either the default background or an explicit color.
  /// </summary>
  internal struct BackgroundAttributes
  {
    internal bool isDefaultBackground;
    internal Color backgroundColor;

    /// <summary>
    /// When this value is the default, the result depends only on whether the other one is default
    /// too; otherwise only the two colors are compared.
    /// </summary>
    internal bool Same(ref BackgroundAttributes other)
    {
      return isDefaultBackground
        ? other.isDefaultBackground
        : backgroundColor == other.backgroundColor;
    }
  }
}
