/*
 * Wraps the editor's native text view window for the text control. On construction it captures the
 * view's window handle and subclasses the view, so that mouse, keyboard and focus reach the base
 * class signals. It also creates a shared text view that hosts an error stripe. Every subscription
 * is tied to the text control's DisposablesUnguarded lifetime and is undone when that lifetime
 * ends. Each init step runs under Logger.Catch, so a failing step is logged and the others still
 * run. The handle may not exist yet at construction, so TextViewHwnd is filled in later and the
 * subclassing follows each new value.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers.impl;
using JetBrains.DocumentModel;
using JetBrains.Interop.WinApi;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.TextControl;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Markup;
using JetBrains.Threading;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.Icons;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.DocumentModel;
using JetBrains.VsIntegration.Interop;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using JetBrains.VsIntegration.TextControl;
using JetBrains.VsIntegration.Whidbey.TextControl.Windows;

namespace JetBrains.VsIntegration.Whidbey.TextControl
{
  internal sealed class VsTextControlWindowWhidbey : TextControlWindowBase, IWin32Window
  {
    public const int VsEditorHorizontalScrollBarDlgItemId = 1;
    public const int VsEditorVerticalScrollBarDlgItemId = 2;

    private readonly VsTextControlWhidbey myVsTextControl;
    private readonly IHighlighterCustomization myHighlighterCustomization;
    private readonly IDocumentMarkupManager myDocumentMarkupManager;
    /// <summary>
    /// Handle of the native text view window, or IntPtr.Zero while the view has no window yet; the
    /// subclassing attaches to each non-zero value.
    /// </summary>
    public readonly Property<IntPtr> TextViewHwnd;
    private readonly DefaultTextControlSchemeManager myDefaultTextControlSchemeManager;
    private readonly VsDefaultTextControlSchemeManager myVSDefaultTextControlSchemeManager;
    private readonly VsDocumentManagerSynchronization myVSDocumentManagerSynchronization;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;

    public VsTextControlWindowWhidbey([NotNull] VsTextControlWhidbey textControl,
                                      [NotNull] WindowFrame frame,
                                      IHighlighterCustomization highlighterCustomization,
                                      IDocumentMarkupManager documentMarkupManager,
                                      DefaultTextControlSchemeManager defaultTextControlSchemeManager,
                                      VsDefaultTextControlSchemeManager vsDefaultTextControlSchemeManager,
                                      VsDocumentManagerSynchronization vsDocumentManagerSynchronization,
                                      IShellLocks locks,
                                      WindowsMessageHookManager windowsMessageHookManager,
                                      IThemedIconManager iconman)
      : base(textControl, frame, locks)
    {
      if (textControl == null) throw new ArgumentNullException("textControl");
      if (frame == null) throw new ArgumentNullException("frame");

      myVsTextControl = textControl;
      myHighlighterCustomization = highlighterCustomization;
      myDocumentMarkupManager = documentMarkupManager;

      myDefaultTextControlSchemeManager = defaultTextControlSchemeManager;
      myVSDefaultTextControlSchemeManager = vsDefaultTextControlSchemeManager;
      myVSDocumentManagerSynchronization = vsDocumentManagerSynchronization;
      myWindowsMessageHookManager = windowsMessageHookManager;

      // Owned by the text control's lifetime, so its subscribers are dropped together with the
      // control.
      TextViewHwnd = new Property<IntPtr>(myVsTextControl.DisposablesUnguarded, "TextViewHwnd");

      // The handle is read before subclassing starts, so the subclassing's TextViewHwnd
      // subscription sees any handle that already exists.
      Logger.Catch(Init_TextViewHwnd);
      Logger.Catch(Init_TextViewSubclassing);

      // The error stripe can only be hosted by a shared view, so it is built only when one came
      // back.
      IVsTextViewShared textviewShared = Logger.Catch(Init_TextViewShared);
      if (textviewShared != null) Logger.Catch(() => Init_ErrorStripe(textviewShared, Locks, iconman));
    }

    /// <summary>
    /// Stops the native view from repainting by sending WM_SETREDRAW with zero, until the returned
    /// object is disposed. Disposal turns redrawing back on and invalidates the whole window with
    /// background erase, so changes made meanwhile appear at once. If the handle is not a live
    /// window, nothing is suspended and an empty disposable is returned.
    /// </summary>
    [NotNull]
    public IDisposable SuspendUpdate()
    {
      var vstextview_hwnd = myVsTextControl.VsTextView.GetWindowHandle();
      if (!User32Dll.Helpers.IsWindow(vstextview_hwnd)) return Disposable.Empty;

      return Disposable.CreateBracket(
        () => User32Dll.Helpers.SendMessageW(vstextview_hwnd, WindowsMessages.WM_SETREDRAW, IntPtr.Zero, IntPtr.Zero),
            // SetRedraw(false)
        () =>
          {
            User32Dll.Helpers.SendMessageW(vstextview_hwnd, WindowsMessages.WM_SETREDRAW, new IntPtr(1), IntPtr.Zero);
              // SetRedraw(true)
            User32Dll.Helpers.InvalidateRect(vstextview_hwnd, null, true); // force text window to redraw
          });
    }

    /// <summary>
    /// Builds the document-side error stripe model and connects it both ways to the shared view.
    /// The view raises paint, click and tooltip events, which the model answers. The model asks the
    /// view for its size and asks it to repaint when it gets dirty. Every handler is added and
    /// removed through AddBracket, so all of them detach when the text control's lifetime ends.
    /// </summary>
    private void Init_ErrorStripe([NotNull] IVsTextViewShared textviewShared, IShellLocks shellLocks,
                                  IThemedIconManager iconman)
    {
      if (textviewShared == null) throw new ArgumentNullException("textviewShared");

      var docErrorStripe = new VsErrorStripeDocumentWhidbey(
        myVsTextControl.DisposablesUnguarded,
        myVsTextControl,
        shellLocks,
        myHighlighterCustomization,
        myDocumentMarkupManager,
        myDefaultTextControlSchemeManager,
        iconman);

      PaintEventHandler FPaintErrorStripe = (sender, args) => docErrorStripe.Paint(args.Graphics);
      myVsTextControl.DisposablesUnguarded.AddBracket(
        () => textviewShared.ErrorStripePaint += FPaintErrorStripe,
        () => textviewShared.ErrorStripePaint -= FPaintErrorStripe);

      // Only the click's Y coordinate is passed on, and the work is handed to
      // shellLocks.ExecuteOrQueue instead of running inside the event itself.
      MouseEventHandler FClickErrorStripe = (sender, args) =>
        shellLocks.ExecuteOrQueue("ErrorStripeMouseClick", () => docErrorStripe.OnMouseDown(args.Y));
      myVsTextControl.DisposablesUnguarded.AddBracket(
        () => textviewShared.ErrorStripeMouseClick += FClickErrorStripe,
        () => textviewShared.ErrorStripeMouseClick -= FClickErrorStripe);

      {
        // Tooltips exist only on views that also implement IVsTextViewShared2; on other views the
        // stripe has no tooltip and the cursor is left alone.
        var textviewShared2 = textviewShared as IVsTextViewShared2;
        if (textviewShared2 != null)
        {
          ErrorStripeTooltipEventHandler FTooltipRequested =
            (sender, args) =>
              {
                docErrorStripe.GetTooltip(args);
                // The hand cursor shows that the point under the mouse has a tooltip; IntPtr.Zero
                // is passed otherwise.
                textviewShared2.ErrorStripeCursor = args.HasTooltip
                                                      ? Win32Declarations.LoadCursor(StockCursors.IDC_HAND)
                                                      : IntPtr.Zero;
              };
          myVsTextControl.DisposablesUnguarded.AddBracket(
            () => textviewShared2.ErrorStripeTooltipRequested += FTooltipRequested,
            () => textviewShared2.ErrorStripeTooltipRequested -= FTooltipRequested);
        }
      }

      // The model asks for its drawing size through ViewSizeRequested and gets the shared view's
      // current ErrorStripeSize back in args.Out.
      docErrorStripe.ViewSizeRequested
        .Advise(myVsTextControl.DisposablesUnguarded, args => args.Out = textviewShared.ErrorStripeSize);
      docErrorStripe.GottenDirty
        .Advise(myVsTextControl.DisposablesUnguarded, textviewShared.InvalidateErrorStripe);

      // Initiate update

      docErrorStripe.Init();
      // Turns the stripe on or off in the view whenever the text control's scheme changes to one
      // with a different HasErrorStripe.
      myVsTextControl.Scheme.Change
        .Advise_HasNew(myVsTextControl.DisposablesUnguarded,
                       args => textviewShared.HasErrorStipe = args.New.HasErrorStripe);
      // Keeps the model's indicator state equal to the text control's.
      myVsTextControl.ErrorStripeIndicatorState
        .FlowInto(myVsTextControl.DisposablesUnguarded,
                  docErrorStripe.ErrorStripeIndicatorState);

      // Asks for a first paint now that every handler is wired.
      textviewShared.InvalidateErrorStripe();
    }

    /// <summary>
    /// Reads the view's window handle. If it is still zero, the handle is read again on each scroll
    /// info change. On the first non-zero value, the nested lifetime defPing ends, and that drops
    /// the subscription. Because this lifetime is nested under DisposablesUnguarded, the
    /// subscription also goes if the control ends first.
    /// </summary>
    private void Init_TextViewHwnd()
    {
      TextViewHwnd.Value = myVsTextControl.VsTextView.GetWindowHandle();
      if (TextViewHwnd.Value != IntPtr.Zero) return;

      Lifetimes.Define(myVsTextControl.DisposablesUnguarded, null, (defPing, lifePing) =>
        myVsTextControl.VsTextViewEvents.ChangeScrollInfo.Advise(lifePing, () =>
          {
            TextViewHwnd.Value = myVsTextControl.VsTextView.GetWindowHandle();
            if (TextViewHwnd.Value == IntPtr.Zero) return;

            defPing.Terminate();
          }));
    }

    /// <summary>
    /// Creates a shared view over the raw native view and registers it for disposal with the
    /// control. A final InvalidateErrorStripe call is also registered, to run at teardown.
    /// </summary>
    [NotNull]
    private IVsTextViewShared Init_TextViewShared()
    {
      IVsTextViewShared textviewShared =
        SVsTextViewSharedService.GetInstance().CreateSharedTextView(myVsTextControl.VsTextView.RawNotNull);

      myVsTextControl.DisposablesUnguarded.Add(textviewShared);
      myVsTextControl.DisposablesUnguarded.AddAction(textviewShared.InvalidateErrorStripe);

      return textviewShared;
    }

    /// <summary>
    /// Subclasses the native view and forwards its mouse, keyboard and focus signals into the base
    /// class. Through HwndToAttach it attaches to each non-zero TextViewHwnd value, for that
    /// value's lifetime.
    /// </summary>
    private void Init_TextViewSubclassing()
    {
      var subclassing = new VsTextViewWindowWhidbeyEx(
        myVsTextControl, myVSDefaultTextControlSchemeManager, myVSDocumentManagerSynchronization, Locks);
      myVsTextControl.DisposablesUnguarded.Add(subclassing);

      // attach events
      subclassing.MouseUp.FlowInto(myVsTextControl.DisposablesUnguarded, MouseUp);
      subclassing.MouseDown.FlowInto(myVsTextControl.DisposablesUnguarded, MouseDown);
      subclassing.MouseMove.FlowInto(myVsTextControl.DisposablesUnguarded, MouseMove);
      subclassing.Keyboard.FlowInto(myVsTextControl.DisposablesUnguarded, Keyboard);

      // for update and setting to window
      subclassing.IsFocusedUnguarded.FlowInto(myVsTextControl.DisposablesUnguarded, myIsFocusedUnguarded);
      TextViewHwnd.ForEachValue_NotNull(myVsTextControl.DisposablesUnguarded,
                                        (lhwnd, hwnd) => subclassing.HwndToAttach.SetValue(lhwnd, hwnd));
    }

    /// <summary>
    /// While the editor is alive, the viewport anchor tracks the real window through the message
    /// hook manager; otherwise it is a static empty rectangle.
    /// </summary>
    protected override IAnchoringRect CreateViewportAnchorCore(Lifetime lifetime)
    {
      if (myVsTextControl.IsVsAlive)
        return new WindowAnchoringRect(lifetime, this, myWindowsMessageHookManager);

      return new StaticAnchoringRect(lifetime, default(System.Windows.Rect));
    }

    /// <summary>
    /// Does nothing once the editor is dead. Otherwise it shows the window, gives the view its
    /// explicit focus, and then sets Win32 keyboard focus on the view's handle.
    /// </summary>
    protected override unsafe void FocusCore()
    {
      if (myVsTextControl.IsVsDead) return;

      Logger.LogMessage("[{0}] Focus.", this);

      ((ITextControlWindow) this).Show();

      IVsTextView view = myVsTextControl.VsTextView;
      view.SendExplicitFocus();

      User32Dll.SetFocus(myVsTextControl.VsTextView.GetWindowHandle().ToPointer());
    }

    #region IWin32Window Members

    /// <summary>
    /// Lets this object act as a WinForms owner window; it yields IntPtr.Zero once the editor is
    /// dead.
    /// </summary>
    IntPtr System.Windows.Forms.IWin32Window.Handle
    {
      get { return myVsTextControl.IsVsAlive ? myVsTextControl.VsTextView.GetWindowHandle() : IntPtr.Zero; }
    }

    #endregion
  }
}
