/*
 * Wraps a native editor text view and, once the view has a window handle, subclasses it with a
 * VsEditPaneWindow that hosts an error stripe. Init first tries to subclass right away. If the
 * view has no handle yet, Init listens to the view's scroll-info changes and retries on each one
 * until it succeeds. On success, one lifetime stores the pane, re-raises the stripe's paint, click
 * and tooltip events with this shim as sender, pushes the HasErrorStripe and cursor properties
 * into the pane, and raises HandleCreated. Dispose terminates DisposablesGlobal, which undoes
 * every binding and sets EditPaneWindow back to null.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.TextControl;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.Whidbey.TextControl.TextViewShimImpl;
using EventHandler=System.EventHandler;

namespace JetBrains.VsIntegration.Whidbey.TextControl.TextViewShimImpl {
  /// <summary>
  /// Callers should call Init once after construction; until a window handle appears, the
  /// pane-dependent members return null, an empty size or false.
  /// </summary>
  internal class VsTextViewShimImplementationWhidbey : IVsTextViewShimImplementation, IVsTextViewShared2 {
    #region Fields

    private VsEditPaneWindow myEditPaneWindow;
    private readonly IVsTextView myVsTextView;
    private readonly IThreading myThreading;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    private readonly MainWindowPopupWindowContext myMainWindowPopupWindowContext;

    #endregion

    public VsTextViewShimImplementationWhidbey(IVsTextView vsTextView, [NotNull] IThreading threading,
                                               [NotNull] WindowsMessageHookManager windowsMessageHookManager,
                                               [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext) {
      if (threading == null) throw new ArgumentNullException("threading");

      if (windowsMessageHookManager == null) throw new ArgumentNullException("windowsMessageHookManager");

      if (mainWindowPopupWindowContext == null) throw new ArgumentNullException("mainWindowPopupWindowContext");

      vsTextView.AssertNotNull();

      myVsTextView = vsTextView;
      // Field initializers run before this body, so the default arrow cursor is already loaded
      // when it is stored here.
      myErrorStripeCursor.Value = myErrorStripeCursorDefault;
      myThreading = threading;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
    }

    [CanBeNull]
    public VsEditPaneWindow EditPaneWindow {
      get { return myEditPaneWindow; }
    }

    public IVsTextView TextView {
      get { return myVsTextView; }
    }

    /// <summary>
    /// Logs only when text-control tracing is on. The view's hash code is printed as eight hex
    /// digits to tell views apart; for example, 255 prints as 000000FF.
    /// </summary>
    private void Trace(string message) {
      if (TextControlManager.OptionTrace)
        Logger.LogMessage(string.Format(@"[VsTextViewShared] VsTextViewShimImplementationWhidbey({0:X08}) {1}",
                                        (uint) TextView.GetHashCode(), message ?? "<NULL>"));
    }

    /// <summary>
    /// Idempotent: it does nothing if a pane already exists or if the view still has no HWND, so it
    /// can be called again on every retry.
    /// </summary>
    private void TrySubclassView() {
      if (myEditPaneWindow != null)
        return;

      if (myVsTextView.GetWindowHandle() == IntPtr.Zero)
        return;

      // All pane bindings share one lifetime nested in DisposablesGlobal, so terminating
      // DisposablesGlobal reverses each bracket: handlers are unhooked and the field is cleared.
      DisposablesGlobal.Add(Lifetimes.CreateAtomic(disposables => {

        VsEditPaneWindow editpane = new VsEditPaneWindow(myVsTextView, myWindowsMessageHookManager, myMainWindowPopupWindowContext);
        disposables.Add(editpane);
        // The field is set only inside the lifetime, so EditPaneWindow is non-null exactly while
        // the bindings are live.
        disposables.AddBracket(() => myEditPaneWindow = editpane, () => myEditPaneWindow = null);

        // These events have no default handler, so a null check is needed; args pass through
        // unchanged, but the sender becomes this shim instead of the stripe control.
        PaintEventHandler FErrorStripePaint = (sender, args) => { if (ErrorStripePaint != null) ErrorStripePaint(this, args); };
        disposables.AddBracket(() => editpane.ErrorStripeControl.Paint += FErrorStripePaint, () => editpane.ErrorStripeControl.Paint -= FErrorStripePaint);

        MouseEventHandler FErrorStripeMouseClick = (sender, args) => { if (ErrorStripeMouseClick != null) ErrorStripeMouseClick(this, args); };
        disposables.AddBracket(() => editpane.ErrorStripeControl.MouseClick += FErrorStripeMouseClick, () => editpane.ErrorStripeControl.MouseClick -= FErrorStripeMouseClick);

        editpane.ErrorStripeControl.TooltipRequested.Advise(disposables, args => { if (ErrorStripeTooltipRequested != null) ErrorStripeTooltipRequested(this, args); });
        // Visibility of the stripe follows the HasErrorStipe property for as long as the pane
        // lives.
        myHasErrorStripe.Change.Advise(disposables, args => editpane.IsErrorStripeVisible = args.GetNewOrNull());
        // If the change carries no new value, the stripe falls back to the default arrow cursor
        // instead of a zero handle.
        myErrorStripeCursor.Change.Advise(disposables,
                                          args =>
                                          editpane.ErrorStripeControl.CurrentCursor = args.HasNew
                                                                                        ? args.New
                                                                                        : myErrorStripeCursorDefault);
        // HandleCreated starts with an empty delegate, so it can be raised without a null check.
        HandleCreated(this, EventArgs.Empty);

        disposables.AddBracket(() => Trace(@"Shared view got HWND."), () => Trace(@"Shared view unsubclassed."));

      }));
    }

    #region IVsTextViewShared Members

    public event MouseEventHandler ErrorStripeMouseClick;

    public event PaintEventHandler ErrorStripePaint;

    public event ErrorStripeTooltipEventHandler ErrorStripeTooltipRequested;

    public event EventHandler HandleCreated = delegate {};

    public event EventHandler Resize;

    void IDisposable.Dispose() {
      DisposablesGlobal.Terminate();
    }

    #endregion

    #region IVsTextViewShared2 Members

    /// <summary>
    /// Works in two steps: an immediate attempt, then, only if that failed, a wait for a later
    /// attempt.
    /// </summary>
    void IVsTextViewShimImplementation.Init() {
      TrySubclassView();

      if (myEditPaneWindow != null)
        return;

      // definitionLifetimeWaitForWindow ends the wait; terminating it drops the events hub and its
      // subscription.
      Lifetimes.Define(DisposablesGlobal, null, (definitionLifetimeWaitForWindow, lifetimeWaitForWindow) => {

        VsTextViewEventsHub hub = new VsTextViewEventsHub(lifetimeWaitForWindow, myVsTextView, myThreading);

        // Scroll-info changes serve as the cue to retry. The first retry that produces a pane
        // stops further retries.
        hub.ChangeScrollInfo.Advise(lifetimeWaitForWindow, () => {
          TrySubclassView();
          if (myEditPaneWindow != null)
            definitionLifetimeWaitForWindow.Terminate();
        });

      }, null);

    }

    void IVsTextViewShared.InvalidateErrorStripe() {
      if (myEditPaneWindow != null) {
        myEditPaneWindow.ErrorStripeControl.Invalidate();
      }
    }

    IWin32Window IVsTextViewShared.EditPaneWindow {
      get { return myEditPaneWindow; }
    }

    /// <summary>
    /// Root lifetime for everything this shim sets up. Its parent is the eternal lifetime, so only
    /// Dispose ends it.
    /// </summary>
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime DisposablesGlobal = (ObsoleteLifetimeAndDefinitionAtTheSameTime) Lifetimes.Define(EternalLifetime.Instance, null, null, null);
    private readonly IProperty<IntPtr> myErrorStripeCursor = new Property<IntPtr>("ErrorStripeCursor");
    private readonly IntPtr myErrorStripeCursorDefault = Win32Declarations.LoadCursor(StockCursors.IDC_ARROW);
    private readonly IProperty<bool> myHasErrorStripe = new Property<bool>("HasErrorStripe");

    /// <summary>
    /// The setter maps IntPtr.Zero to the default arrow, so a zero handle is never stored through
    /// this setter.
    /// </summary>
    IntPtr IVsTextViewShared.ErrorStripeCursor {
      get { return myErrorStripeCursor.Value; }
      set {
        myErrorStripeCursor.Value = value != IntPtr.Zero ? value : myErrorStripeCursorDefault;
      }
    }

    /// <summary>
    /// Returns an empty 0×0 size until the pane exists; after that it returns the stripe control's
    /// client-rectangle size.
    /// </summary>
    Size IVsTextViewShared.ErrorStripeSize {
      get {
        if (myEditPaneWindow == null)
          return new Size();

        return myEditPaneWindow.ErrorStripeControl.GetClientRect().Size;
      }
    }

    IWin32Window IVsTextViewShared.ErrorStripeWindow {
      get {
        if (myEditPaneWindow == null)
          return null;

        return myEditPaneWindow.ErrorStripeControl;
      }
    }

    bool IVsTextViewShared.HasErrorStipe {
      get { return myHasErrorStripe.Value; }
      set { myHasErrorStripe.Value = value; }
    }

    /// <summary>
    /// True only while a subclassed edit pane exists.
    /// </summary>
    bool IVsTextViewShared.IsCustomizationFinished {
      get { return myEditPaneWindow != null; }
    }

    Microsoft.VisualStudio.TextManager.Interop.IVsTextView IVsTextViewShared.TextView {
      get { return myVsTextView.RawNotNull; }
    }

    IWin32Window IVsTextViewShared.TextViewWindow {
      get {
        if (myEditPaneWindow == null)
          return null;

        return myEditPaneWindow.TextViewWindow;
      }
    }

    #endregion
  }
}
