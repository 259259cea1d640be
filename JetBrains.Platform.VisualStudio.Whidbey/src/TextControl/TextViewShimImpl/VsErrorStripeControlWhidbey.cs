/*
 * Hosts a native Win32 child window that draws the error stripe beside a text view and passes its
 * raw window messages on to managed listeners. CreateControl must run first to create the handle;
 * until then GetClientRect returns an empty rectangle and Invalidate and SetBounds do nothing.
 * WndProc handles paint, left-button-down and set-cursor messages itself: it fills the background
 * before raising Paint, turns clicks into MouseClick, and applies the cursor held in
 * CurrentCursor. Tooltips come from firing TooltipRequested and wrapping whatever content a
 * listener supplies into a tooltip docked beside the hovered area.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.Tooltips;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.TextControl;
using JetBrains.UI;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.Platform.CommonServices.TextControlServices;


namespace JetBrains.VsIntegration.Whidbey.TextControl.TextViewShimImpl
{
  internal class VsErrorStripeControlWhidbey : NativeWindow, ITooltipProvider
  {
    readonly WindowsMessageHookManager myWindowsMessageHookManager;
    readonly MainWindowPopupWindowContext myMainWindowPopupWindowContext;

    /// <summary>
    /// Shared by every instance, and each docking check, the width and the paint colours read its
    /// current Style at the moment they run, so a style change shows up on the next read or
    /// repaint.
    /// </summary>
    static readonly IErrorStripeStyleService myErrorStripeStyleService = SErrorStripeStyleService.GetInstance();

    /// <summary>
    /// Cursor handle applied on WM_SETCURSOR over the client area; zero means this window sets no
    /// cursor.
    /// </summary>
    IntPtr myCurrentCursor = IntPtr.Zero;

    /// <summary>
    /// Fired from GetTooltip; a listener fills in the event args to supply tooltip content.
    /// </summary>
    [NotNull]
    public readonly Signal<ErrorStripeTooltipEventArgs> TooltipRequested = new Signal<ErrorStripeTooltipEventArgs>("TooltipRequested");

    public VsErrorStripeControlWhidbey([NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      if (windowsMessageHookManager == null)
        throw new ArgumentNullException("windowsMessageHookManager");
      if (mainWindowPopupWindowContext == null)
        throw new ArgumentNullException("mainWindowPopupWindowContext");

      myWindowsMessageHookManager = windowsMessageHookManager;
      myMainWindowPopupWindowContext = mainWindowPopupWindowContext;
    }

    public static int ErrorStripeWidth
    {
      // System scroll bar width, plus one pixel when docked at the left for the separator line
      // OnPaintRaw draws at the right edge; with a 17-pixel scroll bar that gives 18 at the left
      // and 17 elsewhere.
      get { return SystemInformation.VerticalScrollBarWidth + (myErrorStripeStyleService.Style.Location == AnchorStyles.Left ? 1 : 0); }
    }

    public IntPtr CurrentCursor
    {
      get { return myCurrentCursor; }
      set { myCurrentCursor = value; }
    }

    public void CreateControl([NotNull] IWin32Window parent, Rectangle bounds)
    {
      if (parent == null)
        throw new ArgumentNullException("parent");

      var parentHwnd = parent.Handle;
      if (!User32Dll.Helpers.IsWindow(parentHwnd))
        throw new InvalidOperationException("The parent window handle does not represent a valid window.");

      // Created visible as a child at the given bounds; OWNDC gives it a private device context,
      // VREDRAW and HREDRAW repaint it fully on resize, and NOPARENTNOTIFY keeps WM_PARENTNOTIFY
      // from the parent.
      var cp = new CreateParams
               {
                 Caption = "Error Stripe",
                 ClassName = null,
                 ClassStyle = (int)(CS.VREDRAW | CS.HREDRAW | CS.OWNDC),
                 ExStyle = (int) WindowExStyles.WS_EX_NOPARENTNOTIFY,
                 Height = bounds.Height,
                 Parent = parentHwnd,
                 Style = unchecked((int) (WindowStyles.WS_VISIBLE | WindowStyles.WS_CHILD)),
                 Width = bounds.Width,
                 X = bounds.Left,
                 Y = bounds.Top
               };

      // CreateHandle also subclasses the new window, so its messages reach WndProc below.
      CreateHandle(cp);
      Trace("Handle created.");
    }

    public Rectangle GetClientRect()
    {
      return Handle != IntPtr.Zero
        ? User32Dll.Helpers.GetClientRect(Handle)
        : new Rectangle();
    }

    public void Invalidate()
    {
      if (Handle == IntPtr.Zero)
        return;

      User32Dll.Helpers.InvalidateRect(Handle, null, true);
    }

    public void SetBounds(Rectangle bounds)
    {
      if (Handle == IntPtr.Zero)
        return;

      Trace(String.Format("SetBounds to {0}.", bounds));
      // Moves and resizes without touching z-order or activation; NoCopyBits discards the old
      // client contents so the stripe is repainted at its new size.
      Win32Declarations.SetWindowPos(Handle, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoCopyBits | SetWindowPosFlags.NoOwnerZOrder | SetWindowPosFlags.NoActivate);
    }

    public event MouseEventHandler MouseClick;
    public event PaintEventHandler Paint;

    internal static bool IsDockedAtBottomRight
    {
      get { return myErrorStripeStyleService.Style.Location == (AnchorStyles.Bottom | AnchorStyles.Right); }
    }

    internal static bool IsDockedAtLeft
    {
      get { return myErrorStripeStyleService.Style.Location == AnchorStyles.Left; }
    }

    internal static bool IsDockedAtRight
    {
      get { return myErrorStripeStyleService.Style.Location == AnchorStyles.Right; }
    }

    internal static bool IsDockedAtTopRight
    {
      get { return myErrorStripeStyleService.Style.Location == (AnchorStyles.Top | AnchorStyles.Right); }
    }

    /// <summary>
    /// The point comes from lParam in client coordinates; the event reports a single left click
    /// with no wheel delta.
    /// </summary>
    void OnLButtonDownRaw(POINT point)
    {
      Trace(String.Format("Clicked at {0}.", point));

      if (MouseClick != null)
        MouseClick(this, new MouseEventArgs(MouseButtons.Left, 1, point.x, point.y, 0));
    }

    void OnPaintRaw()
    {
      // Drawing covers the whole client rectangle, not just the update region.
      var bounds = GetClientRect();
      var ps = new PAINTSTRUCT();
      // The finally block keeps BeginPaint and EndPaint paired even when a Paint handler throws.
      Win32Declarations.BeginPaint(Handle, ref ps);
      try
      {
        using (var graphics = Graphics.FromHdc(ps.hdc))
        {
          graphics.FillRectangle(myErrorStripeStyleService.Style.BackgroundBrusher(), bounds);

          // Separator line on the right edge when docked at the left, using the extra pixel from
          // ErrorStripeWidth.
          if (myErrorStripeStyleService.Style.Location == AnchorStyles.Left)
            graphics.DrawLine(Pens.DarkGray, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom);

          if (Paint != null)
            Paint(this, new PaintEventArgs(graphics, bounds));
        }
      }
      finally
      {
        Win32Declarations.EndPaint(Handle, ref ps);
      }
    }

    /// <summary>
    /// Returns true only when the message targets this window, the hit is in the client area and a
    /// cursor has been set.
    /// </summary>
    bool OnSetCursorRaw(IntPtr hwnd, HitTestResult hittest)
    {
      if (hwnd != Handle)
        return false;

      if (hittest != HitTestResult.HTCLIENT)
        return false;

      if (myCurrentCursor == IntPtr.Zero)
        return false;

      Win32Declarations.SetCursor(myCurrentCursor);
      return true;
    }

    void Trace(string message)
    {
      if (TextControlManager.OptionTrace)
      {
        Logger.LogMessage(string.Format("[VsTextViewShared]VsErrorStripeControl({0:X08}) {1}",
          (uint)GetHashCode(), message ?? "<NULL>"));
      }
    }

    /// <summary>
    /// The three handled messages return without reaching base.WndProc; all others, and any message
    /// whose handler threw, go to base.WndProc.
    /// </summary>
    protected override void WndProc(ref Message m)
    {
      try
      {
        switch ((WindowsMessages)m.Msg)
        {
        case WindowsMessages.WM_PAINT:
          OnPaintRaw();
          m.Result = IntPtr.Zero;
          return;
        case WindowsMessages.WM_LBUTTONDOWN:
          OnLButtonDownRaw((POINT)m.LParam);
          m.Result = IntPtr.Zero;
          return;
        case WindowsMessages.SETCURSOR:
          // The low word of lParam holds the hit-test code and wParam the window under the cursor;
          // a result of 1 tells Windows the cursor was set.
          m.Result = OnSetCursorRaw(m.WParam, (HitTestResult)Win32Declarations.LOWORD((uint) m.LParam)) ? new IntPtr(1) : IntPtr.Zero;
          return;
        }
      }
      catch (Exception e)
      {
        System.Diagnostics.Trace.Write(e.StackTrace);
      }
      base.WndProc(ref m);
    }

    /// <summary>
    /// Returns null when no listener sets HasTooltip; rich content that is an IWindowlessControl is
    /// chosen over plain text.
    /// </summary>
    ITooltipInfo ITooltipProvider.GetTooltip(Lifetime lifetime, Point point)
    {
      var ea = new ErrorStripeTooltipEventArgs(point);

      TooltipRequested.Fire(ea);

      if (!ea.HasTooltip)
        return null;

      var windowlessControl = ea.TooltipRichContent as IWindowlessControl;
      var result = windowlessControl != null
        ? new TooltipInfo(windowlessControl, ea.ToolArea)
        : new TooltipInfo(ea.TooltipPlainTextContent, ea.ToolArea);

      // Whole client area at the origin, converted to a WPF size.
      var nativeElementRect = new System.Windows.Rect(new System.Windows.Point(0.0, 0.0), GetClientRect().Size.ToAvalonSize(DpiResolution.NotSure));
      // The tool area is united horizontally with the client rectangle and nested inside an anchor
      // tied to this window through the message hook manager.
      var areaOnScreenRect = new NestedAnchoringRect(
        lifetime,
        new StaticAnchoringRect(lifetime, Rects.UniteHorizontally(result.ToolArea, nativeElementRect)),
        new WindowAnchoringRect(lifetime, this, myWindowsMessageHookManager));

      // The tooltip is docked beside that anchor.
      result.Layouter = new DockingLayouter(
        lifetime,
        areaOnScreenRect,
        Anchoring2D.AnchorAside);

      // The popup context shares the tooltip's lifetime.
      result.PopupWindowContext = myMainWindowPopupWindowContext.Create(lifetime);

      return result;
    }
  }
}
