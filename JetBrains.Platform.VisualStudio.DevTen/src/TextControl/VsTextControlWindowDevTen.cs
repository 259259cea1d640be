/*
 * Builds the window-level side of the Visual Studio hosted text control: focus tracking,
 * forwarding of keyboard and mouse events, the error stripe, the viewport anchor and focusing. The
 * constructor runs each setup step inside Logger.Catch, so a failing step is logged and the later
 * steps still run. The error stripe is set up only when the shared text view was created. Event
 * subscriptions are registered on the owner's DisposablesUnguarded as add/remove pairs, so they
 * are undone when that is disposed.
 */
using System;
using System.Windows;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.Threading;
using JetBrains.TextControl;
using JetBrains.TextControl.BaseImpl;
using JetBrains.TextControl.Markup;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.Icons;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;
using JetBrains.VsIntegration.DevTen.Interop.Extension;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Text.Editor;

namespace JetBrains.VsIntegration.DevTen.TextControl
{
  internal sealed class VsTextControlWindowDevTen : TextControlWindowBase
  {
    private readonly VsTextControlDevTen myVsTextControl;
    private readonly IVsEditorAdaptersFactoryService myVsEditorAdaptersFactoryService;
    private readonly IHighlighterCustomization myHighlighterCustomization;
    private readonly DefaultTextControlSchemeManager myDefaultTextControlSchemeManager;
    private readonly IDocumentMarkupManager myDocumentMarkupManager;

    public VsTextControlWindowDevTen(
      [NotNull] VsTextControlDevTen owner, 
      WindowFrame frame, IShellLocks locks,
      IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService,
      IDocumentMarkupManager documentMarkupManager, IHighlighterCustomization highlighterCustomization, 
      DefaultTextControlSchemeManager defaultTextControlSchemeManager, IThemedIconManager iconman
      )
      : base(owner, frame, locks)
    {
      myVsTextControl = owner;
      myVsEditorAdaptersFactoryService = vsEditorAdaptersFactoryService;
      myDocumentMarkupManager = documentMarkupManager;
      myHighlighterCustomization = highlighterCustomization;
      myDefaultTextControlSchemeManager = defaultTextControlSchemeManager;

      Logger.Catch(Init_FocusTracking);
      Logger.Catch(Init_MouseAndKeyboard);
      IVsTextViewShared textviewShared = null;
      Logger.Catch(() => textviewShared = Init_TextViewShared());
      // textviewShared stays null if Init_TextViewShared threw; the error stripe is then skipped.
      if (textviewShared != null)
        Logger.Catch(
          () => Init_ErrorStripe(textviewShared, Locks, myVsEditorAdaptersFactoryService, iconman)
          );
    }

    /// <summary>
    /// Creates the error stripe document and connects it both ways with the shared view. The view's
    /// paint, click and tooltip events drive the document, while the document's size requests and
    /// dirty notifications are answered by the view. After the document's Init, the stripe's
    /// visibility follows the scheme, the indicator state flows in, and one invalidation forces a
    /// first paint.
    /// </summary>
    private void Init_ErrorStripe([NotNull] IVsTextViewShared textviewShared, IShellLocks shellLocks, IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService, IThemedIconManager iconman)
    {
      if (textviewShared == null) throw new ArgumentNullException("textviewShared");

      var docErrorStripe = new VsErrorStripeDocumentDevTen(myVsTextControl.DisposablesUnguarded, myVsTextControl, shellLocks, vsEditorAdaptersFactoryService, myDocumentMarkupManager, myHighlighterCustomization, myDefaultTextControlSchemeManager, iconman);

      PaintEventHandler FPaintErrorStripe =
        (sender, args) =>
        {
          docErrorStripe.Paint(args.Graphics);
        };
      myVsTextControl.DisposablesUnguarded.AddBracket(
        () => textviewShared.ErrorStripePaint += FPaintErrorStripe,
        () => textviewShared.ErrorStripePaint -= FPaintErrorStripe
        );

      // The click is run through ExecuteOrQueue under a fixed name, and only its Y coordinate
      // reaches the document.
      MouseEventHandler FClickErrorStripe =
        (sender, args) => ((IThreading)shellLocks).ExecuteOrQueue(
          "ErrorStripeMouseClick",
          () =>
          {
            docErrorStripe.OnMouseDown(args.Y);
          });
      myVsTextControl.DisposablesUnguarded.AddBracket(
        () => textviewShared.ErrorStripeMouseClick += FClickErrorStripe,
        () => textviewShared.ErrorStripeMouseClick -= FClickErrorStripe
        );

      // Tooltips and the cursor are available only when the view also implements
      // IVsTextViewShared2. A hand cursor is shown while a tooltip exists; IntPtr.Zero is set
      // otherwise.
      var textviewShared2 = textviewShared as IVsTextViewShared2;
      if (textviewShared2 != null)
      {
        ErrorStripeTooltipEventHandler FTooltipRequested =
            (sender, args) =>
              {
                docErrorStripe.GetTooltip(args);
                textviewShared2.ErrorStripeCursor = args.HasTooltip ? Win32Declarations.LoadCursor(StockCursors.IDC_HAND) : IntPtr.Zero;
              };
        myVsTextControl.DisposablesUnguarded.AddBracket(
          () => textviewShared2.ErrorStripeTooltipRequested += FTooltipRequested,
          () => textviewShared2.ErrorStripeTooltipRequested -= FTooltipRequested
          );
      }

      // The document asks for its size through this signal, and the answer is written into
      // args.Out from the view's ErrorStripeSize.
      docErrorStripe.ViewSizeRequested.Advise(
        (args) =>
          args.Out = textviewShared.ErrorStripeSize
        );

      docErrorStripe.GottenDirty.Advise(
        () =>
        {
          textviewShared.InvalidateErrorStripe();
        });

      docErrorStripe.Init();

      // Each new scheme value copies its HasErrorStripe flag onto the view.
      myVsTextControl.Scheme.Change.Advise_HasNew(
        myVsTextControl.DisposablesUnguarded,
        (args) => textviewShared.HasErrorStipe = args.New.HasErrorStripe);

      myVsTextControl.ErrorStripeIndicatorState.FlowInto(myVsTextControl.DisposablesUnguarded, docErrorStripe.ErrorStripeIndicatorState);

      textviewShared.InvalidateErrorStripe();
    }

    private void Init_FocusTracking()
    {
      EventHandler FOnGotFocus =
        (sender, args) =>
          myIsFocusedUnguarded.SetValue(true, null);
      myVsTextControl.DisposablesUnguarded.AddBracket(
        () => myVsTextControl.VsTextView.GotAggregateFocus += FOnGotFocus,
        () => myVsTextControl.VsTextView.GotAggregateFocus -= FOnGotFocus
        );


      EventHandler FOnLostFocus =
        (sender, args) =>
          myIsFocusedUnguarded.SetValue(false, null);
      myVsTextControl.DisposablesUnguarded.AddBracket(
        () => myVsTextControl.VsTextView.LostAggregateFocus += FOnLostFocus,
        () => myVsTextControl.VsTextView.LostAggregateFocus -= FOnLostFocus
        );

      // The events only report later changes, so the current focus state is seeded here.
      myIsFocusedUnguarded.SetValue(myVsTextControl.VsTextView.HasAggregateFocus, null);
    }

    private void Init_MouseAndKeyboard()
    {
      // The key processor stored in the view's property bag is used while it is non-null. Its
      // Keyboard signal flows into this window's Keyboard for the lifetime of that value, with
      // each argument replaced by one that carries the text control.
      VsTextViewKeyProcessor.GetFromTextViewPropertyBag(myVsTextControl.VsTextView)
        .ForEachValue_NotNull(
          myVsTextControl.DisposablesUnguarded,
          (lifeKeyboard, keyboard) =>
          {
            // Thread-ownership of Keyboard is limited to Lifetime so no need for custom complex threading.
            keyboard.Keyboard.FlowInto(
              lifeKeyboard, Keyboard,
              (t) => new EventArgs<ITextControl>(myVsTextControl)
              );
          });
      // The mouse events are forwarded the same way. The incoming args are dropped and rebuilt
      // from the control's current position and state.
      VsTextViewMouseProcessor.GetFromTextViewPropertyBag(myVsTextControl.VsTextView)
       .ForEachValue_NotNull(
        myVsTextControl.DisposablesUnguarded,
        (lifeMouse, mouse) =>
          {
            mouse.MouseMove.FlowInto(
              lifeMouse, MouseMove,
              (args) => TextControlMouseEventArgs.FromCurrentPositionAndState(myVsTextControl)
              );
            mouse.MouseDown.FlowInto(
              lifeMouse, MouseDown,
              (args) => TextControlMouseEventArgs.FromCurrentPositionAndState(myVsTextControl)
              );
            mouse.MouseUp.FlowInto(
              lifeMouse, MouseUp,
              (args) => TextControlMouseEventArgs.FromCurrentPositionAndState(myVsTextControl)
              );
          });
    }

    [NotNull]
    private IVsTextViewShared Init_TextViewShared()
    {
      // The shared view wraps the IVsTextView adapter obtained from the editor adapters factory.
      var textviewShared = SVsTextViewSharedService.GetInstance().CreateSharedTextView(myVsTextControl.VsTextView.GetIVsTextView(myVsEditorAdaptersFactoryService).RawNotNull);
      // The shared view is disposed together with the control, and the registered action
      // invalidates the stripe once more when DisposablesUnguarded ends.
      myVsTextControl.DisposablesUnguarded.Add(textviewShared);
      myVsTextControl.DisposablesUnguarded.AddAction(
        () => textviewShared.InvalidateErrorStripe());
      return textviewShared;
    }

    [NotNull]
    protected override IAnchoringRect CreateViewportAnchorCore(Lifetime lifetime)
    {
      // Once Visual Studio is no longer alive there is no visual element to track, so a fixed
      // anchor with an empty Rect is returned.
      if (!myVsTextControl.IsVsAlive)
      {
        return new StaticAnchoringRect(lifetime, default(Rect));
      }
      // The anchor follows the view's VisualElement, using the WindowsMessageHookManager
      // component.
      return new AvalonAnchoringRect(
        lifetime, myVsTextControl.VsTextView.VisualElement, PlatformObsoleteStatics.Instance.GetComponent<WindowsMessageHookManager>());
    }

    /// <summary>
    /// Does nothing unless Visual Studio is still alive; otherwise the window is shown before it
    /// takes keyboard focus.
    /// </summary>
    protected override void FocusCore()
    {
      if (myVsTextControl.IsVsAlive)
      {
        ((ITextControlWindow)this).Show();
        // Impl note: IVsTextView2.SetFocus() doesn't work here because that's DevEnv's m_viewWithFocus, but this
        // FocusCore() call is IFocusable.IFocusable.SetFocused(..), where the the contained IFocusManager maintains
        // a list if focus stacks. Not being on top of any of those focus stacks, the control most likely doesn't get
        // "m_viewWithFocus = " again, but instead tries to set the previous focus or something.
        // Hence we do what we would do if the user clicked into the control, that is "Keyboard.Focus(..);".
        System.Windows.Input.Keyboard.Focus(myVsTextControl.VsTextView.VisualElement);
      }
    }
  }
}
