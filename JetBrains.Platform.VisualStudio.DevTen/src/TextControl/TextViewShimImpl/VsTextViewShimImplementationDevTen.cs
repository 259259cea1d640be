/*
 * Wraps a Visual Studio text view so that the shim interface can host and drive an error stripe
 * control inside one of the view's WPF margins. The constructor gets the WPF view through the
 * editor adapters service and tries to build the stripe. If that succeeds, it puts the stripe into
 * the left or right margin and binds it: the stripe's paint, click and tooltip signals are
 * re-raised as this object's events, and the local visibility and cursor properties flow into the
 * stripe. Every subscription and the margin membership belong to one lifetime, which Dispose
 * terminates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.TextControl;
using JetBrains.UI.Application;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.VsIntegration.DevTen.Interop.Extension;
using JetBrains.VsIntegration.DevTen.TextControl.Marginal;
using JetBrains.VsIntegration.Interop.Shim.TextManager;
using Microsoft.VisualStudio.Editor;
#pragma warning disable 1591

namespace JetBrains.VsIntegration.DevTen.TextControl.TextViewShimImpl
{
  internal class VsTextViewShimImplementationDevTen : IVsTextViewShimImplementation
  {
    /// <summary>
    /// One lifetime owns every stripe subscription, both property flows and the stripe's place in
    /// the margin, so terminating it releases them all together.
    /// </summary>
    private readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables =
      (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance);

    /// <summary>
    /// Held as a property, not a plain field, so its value can flow into the stripe's own cursor
    /// property.
    /// </summary>
    private readonly IProperty<IntPtr> myErrorStripeCursor = new Property<IntPtr>("ErrorStripeCursor");
    private readonly IntPtr myErrorStripeCursorDefault = Win32Declarations.LoadCursor(StockCursors.IDC_ARROW);
    private readonly IProperty<bool> myHasErrorStripe = new Property<bool>("HasErrorStripe");
    private readonly VsErrorStripeControlDevTen myViewErrorStripe;
    private readonly IVsTextView myVsTextView;
    private readonly Microsoft.VisualStudio.Text.Editor.IWpfTextView myWpfTextView;

    public VsTextViewShimImplementationDevTen(
      IVsTextView vsTextView,
      [NotNull] IVsEditorAdaptersFactoryService vsEditorAdaptersFactoryService,
      [NotNull] WindowsMessageHookManager windowsMessageHookManager,
      [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      if (vsEditorAdaptersFactoryService == null)
        throw new ArgumentNullException("vsEditorAdaptersFactoryService");

      if (windowsMessageHookManager == null)
        throw new ArgumentNullException("windowsMessageHookManager");

      if (mainWindowPopupWindowContext == null)
        throw new ArgumentNullException("mainWindowPopupWindowContext");

      vsTextView.AssertNotNull();

      myVsTextView = vsTextView;
      myWpfTextView = vsTextView.GetITextView(vsEditorAdaptersFactoryService);

      // Set before the stripe exists, so the first value flowed into the stripe is the arrow
      // cursor and not zero.
      this.myErrorStripeCursor.Value = myErrorStripeCursorDefault;

      VsErrorStripeControlDevTen stripe = null;
      // Logger.Catch logs and swallows any exception, so if construction throws, stripe stays null
      // and both set-up steps below are skipped.
      Logger.Catch(() => stripe = new VsErrorStripeControlDevTen(Disposables, windowsMessageHookManager,
        mainWindowPopupWindowContext));
      myViewErrorStripe = stripe;

      // Margin placement is caught on its own, so the stripe's events and properties are still
      // bound even if placing it fails.
      if (myViewErrorStripe != null)
        Logger.Catch(Init_PushStripeToMargin);

      if (myViewErrorStripe != null)
        Init_BindStripeProps();
    }

    public IVsTextView TextView
    {
      get { return myVsTextView; }
    }

    private void Init_BindStripeProps()
    {
      Disposables.Add(myViewErrorStripe.Paint.Advise(args =>
        {
          // The handlers are re-raised with this object as sender, and the null check covers the
          // case where nobody has subscribed.
          if (ErrorStripePaint != null)
            ErrorStripePaint(this, args);
        }));

      Disposables.Add(myViewErrorStripe.MouseClick.Advise(args =>
        {
          if (ErrorStripeMouseClick != null)
            ErrorStripeMouseClick(this, args);
        }));

      Disposables.Add(myViewErrorStripe.TooltipRequested.Advise(args =>
        {
          if (ErrorStripeTooltipRequested != null)
            ErrorStripeTooltipRequested(this, args);
        }));

      // FlowInto pushes every later value of the local property into the stripe, so setting
      // HasErrorStipe through the interface shows or hides the stripe.
      myHasErrorStripe.FlowInto(Disposables, myViewErrorStripe.ShouldBeVisible);

      myErrorStripeCursor.FlowInto(Disposables, myViewErrorStripe.ErrorStripeCursor);
    }

    private void Init_PushStripeToMargin()
    {
      // Only Left picks the left margin; Right and every other AnchorStyles value, such as Top or
      // a combination, fall to the right margin through the default label.
      AnchorStyles styleLoc = SErrorStripeStyleService.GetInstance().Style.Location;
      VsTextControlMarginDevTen margin;

      switch (styleLoc)
      {
        case AnchorStyles.Left:
          margin = myWpfTextView.GetMargin(System.Windows.Controls.Dock.Left);
          break;

// ReSharper disable RedundantCaseLabel
        default:
        case AnchorStyles.Right:
// ReSharper restore RedundantCaseLabel
          margin = myWpfTextView.GetMargin(System.Windows.Controls.Dock.Right);
          break;
      }

      // Because the stripe is added under the lifetime, terminating Disposables also takes it back
      // out of the margin.
      margin.Children.Add(Disposables, myViewErrorStripe);
    }

    private void Trace(string message)
    {
      // The hash code is written as eight hex digits, for example 255 becomes 000000FF.
      if (TextControlManager.OptionTrace)
        Logger.LogMessage(
          string.Format("[VsTextViewShared] VsTextViewShimImplementationDevTen({0:X08}) {1}", (uint)TextView.GetHashCode(),
            message ?? "<NULL>"));
    }

    #region Implementation of IDisposable

    void IDisposable.Dispose()
    {
      Disposables.Terminate();
    }

    #endregion

    #region Implementation of IVsTextViewShimImplementation

    void IVsTextViewShimImplementation.Init()
    {
    }

    #endregion

    #region Implementation of IVsTextViewShared

    void IVsTextViewShared.InvalidateErrorStripe()
    {
      myViewErrorStripe.Invalidate();
    }

    IWin32Window IVsTextViewShared.EditPaneWindow
    {
      get { return null; }
    }

    public event ErrorStripeTooltipEventHandler ErrorStripeTooltipRequested;
    public event MouseEventHandler ErrorStripeMouseClick;
    public event PaintEventHandler ErrorStripePaint;

    IntPtr IVsTextViewShared.ErrorStripeCursor
    {
      get { return myErrorStripeCursor.Value; }
      // Assigning IntPtr.Zero restores the arrow cursor loaded at construction instead of storing
      // zero.
      set { myErrorStripeCursor.Value = (value != IntPtr.Zero) ? value : myErrorStripeCursorDefault; }
    }

    Size IVsTextViewShared.ErrorStripeSize
    {
      get { return myViewErrorStripe.Size.ToWinFormsSize(DpiResolution.NotSure); }
    }

    IWin32Window IVsTextViewShared.ErrorStripeWindow
    {
      get { return null; }
    }

    bool IVsTextViewShared.HasErrorStipe
    {
      get { return myHasErrorStripe.Value; }
      set { myHasErrorStripe.Value = value; }
    }

    bool IVsTextViewShared.IsCustomizationFinished
    {
      // Always true, because this implementation has no customization step to wait for.
      get { return true; }
    }

    public event EventHandler HandleCreated;

    public event EventHandler Resize;

    Microsoft.VisualStudio.TextManager.Interop.IVsTextView IVsTextViewShared.TextView
    {
      get { return myVsTextView.RawNotNull; }
    }

    IWin32Window IVsTextViewShared.TextViewWindow
    {
      get { return null; }
    }

    #endregion
  }
}
