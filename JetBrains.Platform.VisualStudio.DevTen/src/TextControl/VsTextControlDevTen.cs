/*
 * Wraps a Visual Studio WPF text view and its document as a text control, exposing caret,
 * selection, scrolling, window and coordinate helpers built over that one view. The constructor
 * checks arguments, hooks view closing, and builds the helpers under a read lock. It then runs
 * setup steps, each through Logger.Catch so one failure does not skip the rest: typing-handler
 * cancellation rules, resyncs on stream replacement and layout change, an initial sync, and
 * finally storing the control on the view. Syncing calls the caret, selection and scrolling
 * helpers in that order. Closing the view terminates DisposablesUnguarded, which undoes every
 * subscription advised through it.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentModel;
using JetBrains.DocumentModel.Impl;
using JetBrains.Threading;
using JetBrains.TextControl;
using JetBrains.TextControl.Coords;
using JetBrains.TextControl.Impl;
using JetBrains.TextControl.Markup;
using JetBrains.UI.Icons;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.ActionManagement;
using JetBrains.VsIntegration.DevTen.Interop.Extension;
using JetBrains.VsIntegration.DevTen.Interop.Shim;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.DocumentModel.Whidbey;
using JetBrains.VsIntegration.TextControl;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text;
using Microsoft.VisualStudio.Text.Editor;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.TextManager.Interop;

namespace JetBrains.VsIntegration.DevTen.TextControl {
  public sealed class VsTextControlDevTen : VsTextControlCommon {
    /// <summary>
    /// Represents the associated caret.
    /// </summary>
    private readonly VsTextControlCaretDevTen myCaret;

    /// <summary>
    /// Represents the coordinated system helper controler
    /// </summary>
    private readonly ITextControlCoords myCoords;

    /// <summary>
    /// This member encapsulates access to the vs scrolling support, exported by the text control
    /// </summary>
    private readonly VsTextControlScrollingDevTen myScrolling;

    /// <summary>
    /// This member encapulates access to the selection
    /// </summary>
    private readonly VsTextControlSelectionDevTen mySelection;

    /// <summary>
    /// This member encapsualates access to the window management
    /// </summary>
    private readonly VsTextControlWindowDevTen myWindow;

    /// <summary>
    /// This member represents the VS Document that is currently edited.
    /// </summary>
    [NotNull]
    public readonly VsDocumentWhidbey VsDocument;

    /// <summary>
    /// This member represents the vs editor services
    /// </summary>
    private readonly IVsEditorAdaptersFactoryService myVsEditorAdaptersFactoryService;

    /// <summary>
    /// Represents the VS TextView that is hosting our document
    /// </summary>
    [NotNull]
    public readonly IWpfTextView VsTextView;

    /// <summary>
    /// This member represents the factory service of editor operation.
    /// </summary>
    private readonly IEditorOperationsFactoryService myEditorOperationsFactoryService;
    /// <summary>
    /// Incremental search client to safely ignore input.
    /// </summary>
    private readonly IVsTextControlDevTenIncrementalSearchClient myVsTextControlDevTenIncrementalSearchClient;


    /// <summary>
    /// Only the view, document, frame and incremental search client are checked for null here; the
    /// other services are passed on as given.
    /// </summary>
    public VsTextControlDevTen([NotNull] IWpfTextView vstextview, [NotNull] VsDocumentWhidbey document, [NotNull] WindowFrame frame, IShellLocks locks, TextControlTypingHandlers textControlTypingHandlers, VsCommandProcessor vsCommandProcessor, VsActionManager vsActionManager, ChangeManager changeManager, DocumentChangeManager documentChangeManager, VsDocumentManagerSynchronization vsDocumentManagerSynchronization, DefaultTextControlSchemeManager defaultTextControlSchemeManager, IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService, IOutliningManagerService outliningManagerService, IEditorOperationsFactoryService editorOperationsFactoryService, IDocumentMarkupManager documentMarkupManager, IHighlighterCustomization highlighterCustomization, IThemedIconManager iconman, [NotNull] IVsTextControlDevTenIncrementalSearchClient vsTextControlDevTenIncrementalSearchClient)
      : base(document, locks, textControlTypingHandlers, vsCommandProcessor, vsActionManager, changeManager, documentChangeManager, vsDocumentManagerSynchronization, defaultTextControlSchemeManager) {
      if (vstextview == null) throw new ArgumentNullException("vstextview");
      if (document == null) throw new ArgumentNullException("document");
      if (frame == null) throw new ArgumentNullException("frame");
      if (vsTextControlDevTenIncrementalSearchClient == null) throw new ArgumentNullException("vsTextControlDevTenIncrementalSearchClient");

      VsTextView = vstextview;
      VsDocument = document;
      myVsEditorAdaptersFactoryService = vsEditorAdaptersFactoryService;
      myEditorOperationsFactoryService = editorOperationsFactoryService;
      myVsTextControlDevTenIncrementalSearchClient = vsTextControlDevTenIncrementalSearchClient;

      // Hooked before the helpers and subscriptions exist; when the view closes, terminating
      // DisposablesUnguarded tears down everything advised on it below.
      Init_ViewClose();

      // The helpers are created and first synced while holding the shell read lock.
      using (locks.UsingReadLock()) {
        // trivial child controls init
        myCoords = new TextControlCoords(new VsTextControlCoordinateConversionDevTen(this));
        myWindow = new VsTextControlWindowDevTen(this, frame, locks, vsEditorAdaptersFactoryService, documentMarkupManager, highlighterCustomization, defaultTextControlSchemeManager, iconman);
        myCaret = new VsTextControlCaretDevTen(this, outliningManagerService);
        mySelection = new VsTextControlSelectionDevTen(this, locks);
        myScrolling = new VsTextControlScrollingDevTen(this, outliningManagerService);

        // tricky init
        Logger.Catch(Init_AfterFieldInit);
        Logger.Catch(Init_SyncOnDocChange);
        Logger.Catch(Init_SyncOnLayoutChanged);
        Logger.Catch(SyncToVsGuarded);

        // Running last means the control becomes reachable from the view only after every earlier
        // setup step has run.
        Logger.Catch(Init_AdvertiseOnVsObject); // this should be the last initialization action.
      }
    }

    /// <summary>
    /// The stored value is bound to this control's Lifetime, so the view stops exposing it when
    /// that lifetime ends.
    /// </summary>
    private void Init_AdvertiseOnVsObject() {
      // save reference to text control so that it is easily accessible later
      VsTextView.JetTextControl().SetValue(Lifetime, this);
    }

    private void Init_SyncOnDocChange() {
      // Replacing the document's stream triggers a full resync of caret, selection and scrolling.
      VsDocument.AfterReplaceStream.Advise(DisposablesUnguarded, SyncToVsGuarded);
    }

    private void Init_SyncOnLayoutChanged() {
      // The handler is kept in a local so the exact same delegate is removed when the bracket
      // closes; adding happens now, removal on termination.
      EventHandler<TextViewLayoutChangedEventArgs> FOnLayoutChanged = (sender, args) => SyncToVsUnguarded();
      DisposablesUnguarded.AddBracket(() => VsTextView.LayoutChanged += FOnLayoutChanged, () => VsTextView.LayoutChanged -= FOnLayoutChanged);
    }

    private void Init_ViewClose() {
      VsTextView.Closed += OnVsTextViewClosed;
    }

    private void OnVsTextViewClosed(object sender, EventArgs e) {
      // Unsubscribing first keeps this teardown from running a second time for the same view.
      VsTextView.Closed -= OnVsTextViewClosed;
      DisposablesUnguarded.Terminate();
    }

    /// <summary>
    /// An empty insert at a caret in virtual space has the editor turn that space into real
    /// whitespace, so the caret column becomes real text.
    /// </summary>
    public override void FillVirtualSpaceUntilCaret() {
      if (!VsTextView.Caret.InVirtualSpace)
        return;

      // With an empty selection nothing needs protecting, so the using block below runs with a
      // no-op bracket.
      IDisposable disposableProtectSelActive = Disposable.Empty;

      ITextSelection vsSel = VsTextView.Selection;
      if (!vsSel.IsEmpty) {
        // narrow selection is in VS VirtualSpace, so we need to restore it after the text modification
        VirtualSnapshotPoint vptAnchorOld = vsSel.AnchorPoint;
        VirtualSnapshotPoint vptActiveOld = vsSel.ActivePoint;
        VirtualSnapshotPoint vptCaretOld = VsTextView.Caret.Position.VirtualBufferPosition;
        SnapshotSpan spanCaretLineOld = vptCaretOld.Position.GetContainingLine().Extent;
        Func<VirtualSnapshotPoint, VirtualSnapshotPoint> FUpdateSel = vptOld => {
          // Example: a line of length 4 with the old caret at 4 plus 3 virtual spaces and the
          // anchor at 4 plus 5 virtual. After the fill the line has length 7 and the caret is at
          // column 7. The shift is 5 − 3 = 2, so the new column is 9, giving position start+7 with
          // 2 virtual spaces.
          if (vptOld.VirtualSpaces > 0 && vptOld.Position >= spanCaretLineOld.Start && vptOld.Position <= spanCaretLineOld.End) {
            // selection endpoint is in virtual space at caret's line
            VirtualSnapshotPoint vptCaret = VsTextView.Caret.Position.VirtualBufferPosition; // caret position after text change
            SnapshotSpan line = vptCaret.Position.GetContainingLine().Extent;
            int caretScreenColumn = vptCaret.Position - line.Start + vptCaret.VirtualSpaces;
            int selVSOldShift = vptOld.VirtualSpaces - vptCaretOld.VirtualSpaces;
            int selColumnNew = caretScreenColumn + selVSOldShift;
            return new VirtualSnapshotPoint(
              new SnapshotPoint(VsTextView.TextSnapshot, line.Start.Position + Math.Min(selColumnNew, line.Length)),
              Math.Max(0, selColumnNew - line.Length));
          }

          // Endpoints not in virtual space on the caret's line are simply translated to the new
          // snapshot.
          return vptOld.TranslateTo(VsTextView.TextSnapshot);
        };

        // Entering collapses the selection onto the caret so the empty insert acts at the caret
        // and not on the selected span. Leaving restores both endpoints, mapped to the new
        // snapshot.
        disposableProtectSelActive = Disposable.CreateBracket(
          () => vsSel.Select(vptCaretOld, vptCaretOld),
          () => vsSel.Select(FUpdateSel(vptAnchorOld), FUpdateSel(vptActiveOld))
          );
      }
      using (disposableProtectSelActive) {
        // The insert runs inside the handler's ExpectChangeCallbackForOurActivity scope, the same
        // scope opened while commands are delegated back to VS.
        using (this.VsDocument.DocumentOperationsHandler.ExpectChangeCallbackForOurActivity(null, null)) {
          VsTextView.GetEditorOperations(myEditorOperationsFactoryService).InsertText("");
        }
      }

      // Resyncs after the edit and after the selection has been restored.
      SyncToVsGuarded();
    }

    public override IOleCommandTarget GetVsTextViewOleCommandTarget() {
      return VsTextView.GetOleCommandTarget(myVsEditorAdaptersFactoryService);
    }

    public override bool IsPositionInTextView(ITextControlPos position) {
      // With no live VS side, every position counts as being in the view.
      if (!IsVsAlive) return true;
      // The position goes to document line and column, then to a VS virtual snapshot point, whose
      // buffer position is tested against the visual buffer with predecessor affinity.
      return VsTextView.TextViewModel.IsPointInVisualBuffer(position.ToDocLineColumn().ToVsVirtualSnapshotPoint(VsTextView).Position, PositionAffinity.Predecessor);
    }

    public override void PushOleCommandFilter(Lifetime lifetime, IOleCommandTarget filter, out IOleCommandTarget callnext) {
      // The filter stays installed for the given lifetime; callnext receives the target that comes
      // after it.
      VsTextView.GetIVsTextView(myVsEditorAdaptersFactoryService).AddCommandFilter(lifetime, filter, out callnext);
    }

    [Guard(Rgc.Invalid)]
    public override void SyncToVsGuarded() {
      // Order matters to callers only as caret, then selection, then scrolling, all under one read
      // lock.
      using (myLocks.UsingReadLock()) {
        myCaret.SyncToVsGuarded();
        mySelection.SyncToVsGuarded();
        myScrolling.SyncToVsGuarded();
      }
    }

    /// <summary>
    /// Only a document change on this control's own document triggers a sync; the result is null in
    /// every case.
    /// </summary>
    protected override object Execute(IChangeMap changeMap) {
      var changeDocument = changeMap.GetChange<DocumentChange>(myDocumentChangeManager);
      if (changeDocument != null && changeDocument.Document == Document) {
        SyncToVsGuarded();
      }
      return null;
    }

    protected override IVsCompoundAction GetVsTextViewCompoundAction() {
      return VsTextView.GetVsCompoundAction(myVsEditorAdaptersFactoryService);
    }

    protected override void Init_AfterFieldInit() {
      base.Init_AfterFieldInit(); // parent

      // Two separate handlers watch the same event, and either one alone cancels delegation to
      // typing handlers.
      CommandFilter.BeforeDelegateToTypingHandlers.Advise(DisposablesUnguarded, args => {
        if (VsTextView.GetIVsTextView(myVsEditorAdaptersFactoryService).IsCompletorWindowActive()) {
          // IntelliSense is checking commands on its own, so cancel delegation to typing handlers
          // while the completion window is opened
          args.Cancel = true;
        }
      });

      CommandFilter.BeforeDelegateToTypingHandlers.Advise(DisposablesUnguarded, args => {
        if (myVsTextControlDevTenIncrementalSearchClient.IsVsIncrementalSearchActive(VsTextView)) {
          // VS Incremental search is active, so cancel delegation to typing handlers
          // so that skipped incremental searches don't mask the keystrokes.
          args.Cancel = true;
        }
      });

      // For each period of delegating back to VS, an expected-change scope is added to that
      // period's lifetime and closed when it ends.
      CommandFilter.IsDelegatingBackToVs.WhenTrue(DisposablesUnguarded, lifetimeIsDelegatingBackToVs => lifetimeIsDelegatingBackToVs.Add(VsDocument.DocumentOperationsHandler.ExpectChangeCallbackForOurActivity(null, null)));
    }

    // BEGIN ITextControl

    public override ITextControlCaret Caret {
      get { return myCaret; }
    }

    public override ITextControlCoords Coords {
      get { return myCoords; }
    }

    public override ITextControlScrolling Scrolling {
      get { return myScrolling; }
    }

    public override ITextControlSelection Selection {
      get { return mySelection; }
    }

    public override ITextControlWindow Window {
      get { return myWindow; }
    }

    // END ITextControl
  }
}
