using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.TextControl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Impl;
using JetBrains.TextControl.Markup;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Icons;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.Util.dataStructures.TypedIntrinsics;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.TextControl;
using Microsoft.VisualStudio.OLE.Interop;
using IVsCompoundAction = Microsoft.VisualStudio.TextManager.Interop.IVsCompoundAction;
using IVsHiddenTextManager = Microsoft.VisualStudio.TextManager.Interop.IVsHiddenTextManager;
using IVsTextManager = Microsoft.VisualStudio.TextManager.Interop.IVsTextManager;
using IVsTextView = JetBrains.VsIntegration.Interop.Shim.TextManager.IVsTextView;

namespace JetBrains.VsIntegration.Whidbey.TextControl
{
  /// <summary>
  /// The text control over a native (pre-WPF) editor text view: caret, selection, scrolling, coordinates and window
  /// come from the view and are synced back from it whenever the view reports a change.
  /// </summary>
  public sealed class VsTextControlWhidbey : VsTextControlCommon, ITextControl2
  {
    private readonly VsTextControlCaretWhidbey myCaret;
    private readonly ITextControlCoords myCoords;
    private readonly VsTextControlScrollingWhidbey myScrolling;
    private readonly VsTextControlSelectionWhidbey mySelection;
    private readonly VsTextControlWindowWhidbey myWindow;
    private readonly VsTextControlCanvasWhidbey myCanvas;
    private readonly VsRowModelWhidbey myRowModel;

    /// <summary>
    /// The document edited in the view.
    /// </summary>
    [NotNull]
    public readonly VsDocumentWhidbey VsDocument;

    /// <summary>
    /// The native text view hosting the document.
    /// </summary>
    [NotNull]
    public readonly IVsTextView VsTextView;

    /// <summary>
    /// The view's events (focus, scrolling, caret line) for as long as the view lives.
    /// </summary>
    [NotNull]
    internal readonly VsTextViewEventsHub VsTextViewEvents;

    public VsTextControlWhidbey(IVsTextView vstextview, [NotNull] VsDocumentWhidbey document, [NotNull] WindowFrame frame, IShellLocks locks, IThreading threading, TextControlTypingHandlers textControlTypingHandlers, VsCommandProcessor vsCommandProcessor, VsActionManager vsActionManager, ChangeManager changeManager, DocumentChangeManager documentChangeManager, VsDocumentManagerSynchronization vsDocumentManagerSynchronization, DefaultTextControlSchemeManager defaultTextControlSchemeManager, VsDefaultTextControlSchemeManager vsDefaultTextControlSchemeManager, IVsTextManager vsTextManager, IVsHiddenTextManager vsHiddenTextManager, IDocumentMarkupManager documentMarkupManager, IHighlighterCustomization highlighterCustomization, WindowsMessageHookManager windowsMessageHookManager, IThemedIconManager iconman)
      : base(document, locks, textControlTypingHandlers, vsCommandProcessor, vsActionManager, changeManager, documentChangeManager, vsDocumentManagerSynchronization, defaultTextControlSchemeManager)
    {
      vstextview.AssertNotNull();
      if (document == null) throw new ArgumentNullException("document");
      if (frame == null) throw new ArgumentNullException("frame");

      VsTextView = vstextview;
      VsDocument = document;
      // The children subscribe to the view's events while they are built, so the hub comes first.
      VsTextViewEvents = new VsTextViewEventsHub(DisposablesUnguarded, vstextview, threading);

      using (locks.UsingReadLock())
      {
        myCoords = new TextControlCoords(new VsTextControlCoordinateConversionWhidbey(this, vsHiddenTextManager, vsTextManager));
        myWindow = new VsTextControlWindowWhidbey(this, frame, highlighterCustomization, documentMarkupManager, defaultTextControlSchemeManager, vsDefaultTextControlSchemeManager, vsDocumentManagerSynchronization, locks, windowsMessageHookManager, iconman);
        myCaret = new VsTextControlCaretWhidbey(this, threading);
        mySelection = new VsTextControlSelectionWhidbey(this, threading, locks);
        myScrolling = new VsTextControlScrollingWhidbey(this, threading, vsTextManager);
        myRowModel = new VsRowModelWhidbey(this);
        myCanvas = new VsTextControlCanvasWhidbey(this, vsTextManager);

        Logger.Catch(Init_AfterFieldInit);
        Logger.Catch(Init_SyncOnDocChange);
        Logger.Catch(SyncToVsGuarded);
      }
    }

    private void Init_SyncOnDocChange()
    {
      VsDocument.AfterReplaceStream.Advise(DisposablesUnguarded, SyncToVsGuarded);
    }

    /// <summary>
    /// Throws once the view side of the control is gone.
    /// </summary>
    public void AssertIsVsAlive()
    {
      if (IsVsDead)
        throw new InvalidOperationException(string.Format("The text control {0} is no longer attached to its text view.", this));
    }

    /// <summary>
    /// A caret past the end of its line (in virtual space) gets real spaces up to it; a caret in real text is left as is.
    /// </summary>
    public override void FillVirtualSpaceUntilCaret()
    {
      if (IsVsDead)
        return;

      DocumentCoords caret = VsTextView.GetCaretPos();
      Int32<DocColumn> lineLength = Document.GetLineLength(caret.Line);
      int spaces = (int) caret.Column - (int) lineLength;
      if (spaces <= 0)
        return;

      using (VsDocument.DocumentOperationsHandler.ExpectChangeCallbackForOurActivity(null, null))
        VsTextView.ReplaceTextOnLine(new DocumentCoords(caret.Line, lineLength), 0, new string(' ', spaces));

      SyncToVsGuarded();
    }

    public override IOleCommandTarget GetVsTextViewOleCommandTarget()
    {
      return VsTextView.GetOleCommandTarget();
    }

    public override void PushOleCommandFilter(Lifetime lifetime, IOleCommandTarget filter, out IOleCommandTarget callnext)
    {
      VsTextView.AddCommandFilter(lifetime, filter, out callnext);
    }

    /// <summary>
    /// Reads caret, selection and visible area back from the view (caret first: the others are laid out relative to
    /// it) and reports what changed.
    /// </summary>
    [Guard(Rgc.Invalid)]
    public override void SyncToVsGuarded()
    {
      using (myLocks.UsingReadLock())
      {
        var change = new TextControlChange(this);
        change.CaretChange = myCaret.SyncToVsGuarded();
        change.SelectionChange = mySelection.SyncToVsGuarded();
        change.VisibleAreaChange = myScrolling.SyncToVsGuarded();
        FireTextControlChange.Fire(change);
      }
    }

    protected override object Execute(IChangeMap changeMap)
    {
      var changeDocument = changeMap.GetChange<DocumentChange>(myDocumentChangeManager);
      // Only changes to this control's own document cause a resync.
      if (changeDocument != null && changeDocument.Document == Document)
        SyncToVsGuarded();
      return null;
    }

    protected override IVsCompoundAction GetVsTextViewCompoundAction()
    {
      return VsTextView.RawNotNull as IVsCompoundAction;
    }

    public override ITextControlCaret Caret
    {
      get { return myCaret; }
    }

    public override ITextControlCoords Coords
    {
      get { return myCoords; }
    }

    public override ITextControlScrolling Scrolling
    {
      get { return myScrolling; }
    }

    public override ITextControlSelection Selection
    {
      get { return mySelection; }
    }

    public override ITextControlWindow Window
    {
      get { return myWindow; }
    }

    public ITextControlCanvas Canvas
    {
      get { return myCanvas; }
    }

    public IRowModel RowModel
    {
      get { return myRowModel; }
    }
  }
}
