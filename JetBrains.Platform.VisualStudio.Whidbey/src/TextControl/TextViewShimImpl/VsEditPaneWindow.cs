/*
 * Subclasses the native edit-pane window, the parent of a Visual Studio text view's window, to fit
 * an error stripe beside the editor's scrollbars, splitter and text view. Assigning the handle in
 * the constructor triggers OnHandleChange, which creates the stripe, attaches the text-view window
 * and lays out; releasing it destroys the stripe and detaches the children. For other messages
 * while the stripe is visible, WndProc builds a LocalDim that computes the child rectangles at
 * most once per message and relays out on WM_SIZE or when the client size changed. PostWmSize
 * sends WM_SIZE at once and posts a private message that resends it later.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Modules.UI;
using JetBrains.TextControl;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;
using JetBrains.VsIntegration.Interop.Shim.TextManager;

namespace JetBrains.VsIntegration.Whidbey.TextControl.TextViewShimImpl
{
  // NOTE: instances should not be created by other classes --
  // ‘VsTextViewWindow’ encapsulates all the necessary logic.
  internal class VsEditPaneWindow : NativeWindow, IDisposable
  {
    /// <summary>
    /// Private message number in the WM_USER range; once the queue reaches it, WndProc_SendWmSize
    /// sends a fresh WM_SIZE.
    /// </summary>
    private static readonly WindowsMessages WM_SEND_WMSIZE =
      JetBrains.Interop.WinApi.WindowsMessages.WM_USER + 239;

    /// <summary>
    /// Holds the computed layout only while the base procedure handles WM_SIZE and is null
    /// otherwise, so code reached from that call can read the dimensions in force.
    /// </summary>
    internal LocalDim? myDimensionsWhileCallingBaseLayout;
    /// <summary>
    /// Client rectangle at the last layout; LayoutChildControlsIfSizeChanged compares against it to
    /// skip redundant layouts.
    /// </summary>
    private Rectangle myClientRectLastLaidOut;
    [NotNull] private readonly VsErrorStripeControlWhidbey myErrorStripeControl;
    private bool myIsErrorStripeVisible;
    [NotNull] private readonly VsScrollBarWindow myScrollHorz;
    [NotNull] private readonly VsScrollBarWindow myScrollVert;
    private readonly IVsTextView myTextView;
    private readonly VsTextViewWindow myTextViewWindow;


    public VsEditPaneWindow([NotNull] IVsTextView textview, [NotNull] WindowsMessageHookManager windowsMessageHookManager, [NotNull] MainWindowPopupWindowContext mainWindowPopupWindowContext)
    {
      textview.AssertNotNull();
      if (windowsMessageHookManager == null) throw new ArgumentNullException("windowsMessageHookManager");
      if (mainWindowPopupWindowContext == null) throw new ArgumentNullException("mainWindowPopupWindowContext");

      myTextView = textview;
      myErrorStripeControl = new VsErrorStripeControlWhidbey(windowsMessageHookManager, mainWindowPopupWindowContext);
      myTextViewWindow = new VsTextViewWindow(this);
      myScrollVert = new VsScrollBarWindow(this,
                                           VsScrollBarWindow.VsScrollBarControlId.Vertical);
      myScrollHorz = new VsScrollBarWindow(this,
                                           VsScrollBarWindow.VsScrollBarControlId.Horizontal);
      // Subclasses the parent of the text view's window; OnHandleChange runs from here and
      // performs the initial layout.
      AssignHandle(GetEditPaneHandle(myTextView));
    }


    [NotNull]
    public VsErrorStripeControlWhidbey ErrorStripeControl{
      get { return myErrorStripeControl; }
    }

    public bool IsErrorStripeVisible
    {
      get { return myIsErrorStripeVisible; }
      set
      {
        // Setting the same value returns early, so repeated sets cause no relayout.
        if (myIsErrorStripeVisible == value)
          return;

        myIsErrorStripeVisible = value;

        // Without a handle there is nothing to lay out; the next OnHandleChange reads the flag
        // when it lays out.
        if (Handle != IntPtr.Zero)
        {
          Trace(string.Format("IsErrorStripeVisible changed to {0}, have HWND, initiating relayout.", value));
          var dim = new LocalDim(this);
          // The fresh LocalDim reads the new flag, so the stripe rectangle is either carved out or
          // left empty; PostWmSize then makes the native pane recompute its own layout.
          LayoutChildControls(ref dim);
          PostWmSize();
          return;
        }
        Trace(string.Format("IsErrorStripeVisible changed to {0}, no HWND, doing nothing.", value));
      }
    }

    [NotNull]
    public VsScrollBarWindow ScrollHorz{
      get { return myScrollHorz; }
    }

    [NotNull]
    public VsScrollBarWindow ScrollVert{
      get { return myScrollVert; }
    }

    [NotNull]
    public IVsTextView TextView{
      get { return myTextView; }
    }

    [NotNull]
    public VsTextViewWindow TextViewWindow{
      get { return myTextViewWindow; }
    }

    /// <summary>
    /// Carves a strip of the given thickness off one side of space, shrinks space by it and returns
    /// the strip, clamping sizes larger than space. Example: space (0,0,100,50) docked Right with
    /// width 17 returns (83,0,17,50) and leaves space as (0,0,83,50). An empty space yields a
    /// zero-size rectangle at its location and stays unchanged.
    /// </summary>
    public static Rectangle Rects_Dock(ref Rectangle space, DockStyle dockstyle, Size size)
    {
      if (space.Height <= 0 || space.Width <= 0)
      {
        return new Rectangle(space.Location, Size.Empty);
      }

      size = new Size(
        Math.Min(size.Width, space.Width),
        Math.Min(size.Height, space.Height));

      Rectangle result;

      switch (dockstyle)
      {
        case DockStyle.Bottom:
          space.Height -= size.Height;
          return new Rectangle(space.Location + new Size(0, space.Height), new Size(space.Width, size.Height));

        case DockStyle.Fill:
          result = space;
          // Fill hands over everything and leaves space with zero size at the same location, so
          // later docks into it return empty rectangles.
          space.Size = Size.Empty;
          return result;

        case DockStyle.Left:
          result = new Rectangle(space.Location, new Size(size.Width, space.Height));
          space.Width -= size.Width;
          space.X += size.Width;
          return result;

        case DockStyle.None:

          throw new ArgumentOutOfRangeException("dockstyle", dockstyle, "Don't know how to “None”-dock.");

        case DockStyle.Right:
          space.Width -= size.Width;
          return new Rectangle(space.Location + new Size(space.Width, 0), new Size(size.Width, space.Height));

        case DockStyle.Top:
          result = new Rectangle(space.Location, new Size(space.Width, size.Height));
          space.Height -= size.Height;
          space.Y += size.Height;
          return result;

        default:
          throw new ArgumentOutOfRangeException("dockstyle");
      }
    }

    public static Rectangle Rects_Dock(ref Rectangle space, DockStyle dockstyle, int size)
    {
      if (size < 0)
        throw new ArgumentOutOfRangeException("size", size, "The size must be non-negative.");

      // Using one value for width and height works because each side reads only the dimension it
      // needs.
      return Rects_Dock(ref space, dockstyle, new Size(size, size));
    }

    public void AssignHandle(IntPtr handle)
    {
      Trace("Subclassed.");
      base.AssignHandle(handle);
    }

    private static IntPtr GetEditPaneHandle(IVsTextView vsTextView)
    {
      return Win32Declarations.GetParent(vsTextView.GetWindowHandle());
    }

    private static void WndProc_TranslateSplitterRect(ref Message m, ref LocalDim dim)
    {
      // For mouse messages up to 0x020D while the stripe is docked at the right, a point inside
      // the splitter is moved right by the stripe width before the base procedure sees it; other
      // messages pass untouched.
      if ((int) m.Msg < (int) WindowsMessages.WM_MOUSEFIRST ||
          (int) m.Msg > 0x020D ||
          !VsErrorStripeControlWhidbey.IsDockedAtRight)
        return;

      var point = (Point) (POINT) m.LParam;

      if (dim.RectSplitter.Contains(point))
      {
        m.LParam = (IntPtr) (POINT) new Point(point.X + VsErrorStripeControlWhidbey.ErrorStripeWidth, point.Y);
      }
    }

    internal unsafe void LayoutChildControlsIfSizeChanged(ref LocalDim dim)
    {
      if (Handle == IntPtr.Zero)
        return;

      RECT rect;
      if (User32Dll.GetClientRect((void*) Handle, &rect) == 0)
        return;

      // An unchanged client rectangle means the children are already placed for it, so the common
      // case does nothing.
      if ((Rectangle) rect == myClientRectLastLaidOut)
        return;


      LayoutChildControls(ref dim);
    }

    /// <summary>
    /// Native scrollbars can appear or disappear, so the wrapper is rebound to whatever child
    /// handle exists now: an unchanged handle is left alone, a stale one is released, and a missing
    /// one leaves the wrapper unbound.
    /// </summary>
    private void AttachScrollbar([CanBeNull] VsScrollBarWindow wndScroll,
                                 VsScrollBarWindow.VsScrollBarControlId orientation)
    {
      if (wndScroll == null)
        return;

      IntPtr actualScrollbarHandle = VsScrollBarWindow.GetScrollBarHandle(orientation, Handle);
      if (wndScroll.Handle == actualScrollbarHandle)
        return;

      if (wndScroll.Handle != IntPtr.Zero)
        wndScroll.ReleaseHandle();

      if (actualScrollbarHandle != IntPtr.Zero)
        wndScroll.AssignHandle(actualScrollbarHandle);
    }

    // WndProc: case WM_SIZE:
    private unsafe void LayoutChildControls(ref LocalDim dim)
    {
      // Stored even when the stripe is hidden, so the size-change check does not rerun this on
      // every message; a hidden stripe gets its empty rectangle, so it no longer covers the editor.
      myClientRectLastLaidOut = dim.RectClient;
      myErrorStripeControl.SetBounds(dim.RectErrorStripe);

      // With the stripe hidden, the scrollbars and text view keep the bounds the native pane gave
      // them.
      if (!IsErrorStripeVisible)
        return;

      myScrollHorz.SetBounds(dim.RectScrollHorz);
      myScrollVert.SetBounds(dim.RectScrollVert);
      myTextViewWindow.SetBounds(dim.RectTextView);

      {
        RECT rect = (RECT) dim.RectClient;
        // Invalidating the whole client area with erase lets the scroll corner and splitter, drawn
        // by WndProc_Paint, repaint at their new places.
        User32Dll.InvalidateRect((void*) Handle, &rect, 1);
      }
    }

    private unsafe void PostWmSize()
    {
      IntPtr hwndEditPane = GetEditPaneHandle(myTextView);
      if (hwndEditPane == IntPtr.Zero)
        return;

      Rectangle rect = User32Dll.Helpers.GetClientRect(hwndEditPane);
      Trace(string.Format("PostWmSize: posting WM_SEND_WMSIZE for deferred processing, sending WM_SIZE for {0}.", rect));
      // The posted message is handled later by WndProc_SendWmSize, giving a second WM_SIZE after
      // queued messages; the direct send below lays out immediately.
      User32Dll.PostMessageW((void*) hwndEditPane, WM_SEND_WMSIZE, IntPtr.Zero, IntPtr.Zero);
      // Try to ensure that stuff gets laid out sanely:
      int sizeParameter = rect.Height << 16 | rect.Width;
      // WM_SIZE packs the height in the high word and the width in the low word: an 800 by 600
      // client gives (600 << 16) | 800.
      User32Dll.SendMessageW((void*) Handle, WindowsMessages.WM_SIZE, (IntPtr) 0, (IntPtr) sizeParameter);
    }


    private void ReAttachScrollbars()
    {
      AttachScrollbar(myScrollVert, VsScrollBarWindow.VsScrollBarControlId.Vertical);
      AttachScrollbar(myScrollHorz, VsScrollBarWindow.VsScrollBarControlId.Horizontal);
    }

    private void Trace(string message)
    {
      // Nothing is logged unless tracing is on; the text view's hash code tags each line so
      // entries from different panes can be told apart.
      if (TextControlManager.OptionTrace)
        Logger.LogMessage(
          string.Format("[{0}] VsEditPane({1:X08}) {2}", "VsTextViewShared", unchecked((uint) myTextView.GetHashCode()),
                        message ?? "<NULL>"));
    }

    private unsafe void WndProc_Paint(IntPtr hwnd, ref LocalDim dim)
    {
      if (!dim.ShouldCustomPaint)
        return;

      PAINTSTRUCT ps = new PAINTSTRUCT();
      IntPtr dc = Win32Declarations.BeginPaint(hwnd, ref ps);

      try
      {
        // SetDCBrushColor returns the previous colour, which is restored after the corner is
        // filled with the system control colour through the stock DC brush.
        int oldColor = Win32Declarations.SetDCBrushColor(dc, Win32Declarations.ColorToRGB(SystemColors.Control));

        IntPtr brushDc = Win32Declarations.GetStockObject(Win32Declarations.StockObject.DC_BRUSH);

        {
          RECT rectToFill = (RECT) dim.RectScrollCorner;
          Win32Declarations.FillRect(dc, ref rectToFill, brushDc);
        }

        Win32Declarations.SetDCBrushColor(dc, oldColor);

        Rectangle splitterRect = dim.RectSplitter;
        // A splitter with no extent is not drawn; if the themed draw fails, a classic push-button
        // frame is drawn instead.
        if (splitterRect.Height > 0 || splitterRect.Width > 0)
        {
          if (!ControlPaintUnsafe.DrawThemeBackground((void*) Handle, (void*) dc, "SCROLLBAR",
                                                      3,
                                                      1, // Normal
                                                      splitterRect, splitterRect))
          {
            RECT splitterWinRect = (RECT) splitterRect;
            Win32Declarations.DrawFrameControl(dc, ref splitterWinRect,
                                               Win32Declarations.FrameControlType.Button,
                                               Win32Declarations.FrameControlState.ButtonPush);
          }
        }
      }
      finally
      {
        // EndPaint runs only when BeginPaint produced a device context, even if painting threw.
        if (dc != IntPtr.Zero)
          Win32Declarations.EndPaint(hwnd, ref ps); // the return value is of no value
      }
    }

    private unsafe bool WndProc_SendWmSize(ref Message message)
    {
      // Returns true for the private message even without a handle, so WndProc never passes it to
      // the base procedure.
      if (message.Msg != (int) WM_SEND_WMSIZE)
        return false;

      IntPtr winHnd = Handle;
      if (winHnd == IntPtr.Zero)
        return true;

      Rectangle rect = User32Dll.Helpers.GetClientRect(winHnd);
      Trace(string.Format("PostWmSize: processing deferred WM_SEND_WMSIZE, sending WM_SIZE for {0}.", rect));
      // try to ensure that stuff gets laid out sanely:
      int sizeParameter = rect.Height << 16 | rect.Width;
      User32Dll.SendMessageW((void*) Handle, WindowsMessages.WM_SIZE, (IntPtr) 0, (IntPtr) sizeParameter);
      return true;
    }

    public override void ReleaseHandle()
    {
      Trace("Unsubclassed.");
      base.ReleaseHandle();
    }

    protected override void OnHandleChange()
    {
      base.OnHandleChange();
      // A non-zero handle means the pane was just subclassed; a zero handle means it was released.
      if (Handle != IntPtr.Zero)
      {
        // WM_CREATE, currently
        var dim = new LocalDim(this);

        // A stripe that already has a handle makes this throw instead of being created again.
        if (myErrorStripeControl.Handle != IntPtr.Zero)
          throw new InvalidOperationException("The stripe control has been created twice.");
        myErrorStripeControl.CreateControl(this, dim.RectErrorStripe);
        // The text-view wrapper is bound to the view's window here; the release branch detaches it
        // along with both scrollbars.
        myTextViewWindow.AssignHandle(myTextView.GetWindowHandle());
        LayoutChildControls(ref dim);
      }
      else
      {
        // WM_DESTROY, currently
        if (myErrorStripeControl.Handle != IntPtr.Zero)
          myErrorStripeControl.DestroyHandle();
        myTextViewWindow.ReleaseHandle();
        myScrollVert.ReleaseHandle();
        myScrollHorz.ReleaseHandle();
      }

      // Both branches end by asking the native pane for a fresh WM_SIZE.
      PostWmSize();
    }


    protected override void WndProc(ref Message m)
    {
      try
      {
        // Deal with this one first because it doesn't care about the ‘IsErrorStripeVisible’ state:
        if (WndProc_SendWmSize(ref m))
          return;

        // With the stripe hidden the pane behaves natively: messages go straight to the base
        // procedure with no translation or custom layout.
        if (!IsErrorStripeVisible)
        {
          base.WndProc(ref m);
          return;
        }

        // One LocalDim per message, passed by reference so its lazy computation happens at most
        // once and is shared by every step below.
        var dim = new LocalDim(this);

        WndProc_TranslateSplitterRect(ref m, ref dim);

        var messageType = (WindowsMessages) m.Msg;
        // WM_SIZE is excluded because its own case relays out after the base handler runs.
        if (messageType != WindowsMessages.WM_SIZE)
          LayoutChildControlsIfSizeChanged(ref dim);

        switch (messageType)
        {
          case WindowsMessages.WM_PAINT:
            WndProc_Paint(m.HWnd, ref dim);
            break;

          case WindowsMessages.WM_SIZE:
            // Computing before the copy into the nullable field means the stored copy carries the
            // rectangles instead of an uncomputed struct.
            dim.InitIfNeeded();
            myDimensionsWhileCallingBaseLayout = dim;
            try
            {
              base.WndProc(ref m);
            }
            finally
            {
              // Cleared in finally so the dimensions never outlive this base call, even if it
              // throws.
              myDimensionsWhileCallingBaseLayout = null;
            }
            // Runs after the base handler so the children end up at the stripe-aware bounds rather
            // than where the native layout put them.
            LayoutChildControls(ref dim);
            break;

          case WindowsMessages.WM_SETCURSOR:
            Cursor.Current = dim.RectSplitter.Contains(
              User32Dll.Helpers.ScreenToClient(Handle, Control.MousePosition))
                               ? Cursors.HSplit
                               : Cursors.Default;
            // A result of 1 marks WM_SETCURSOR as handled, so the cursor chosen above is kept.
            m.Result = (IntPtr) 1;
            break;

          default:
            base.WndProc(ref m);
            break;
        }
      }
      catch (Exception ex)
      {
        // Exceptions are written to the trace and swallowed, so they never leave the window
        // procedure.
        System.Diagnostics.Trace.WriteLine(ex.ToString());
      }
    }

    public void Dispose()
    {
      ReleaseHandle();
    }


    /// <summary>
    /// Child rectangles of the pane for one message, computed on the first property read; a default
    /// client rectangle marks the struct as not yet computed.
    /// </summary>
    public struct LocalDim
    {
      /// <summary>
      /// Shared splitter height, read once from two system metrics.
      /// </summary>
      public static readonly int SplitterHeight = User32Dll.GetSystemMetrics(33) +
                                                  User32Dll.GetSystemMetrics(6)*3;

      private readonly VsEditPaneWindow myOwner;

      private Rectangle myRectClient;
      private Rectangle myRectErrorStripe;
      private Rectangle myRectScrollCorner;
      private Rectangle myRectScrollHorz;
      private Rectangle myRectScrollVert;
      private Rectangle myRectSplitter;
      private Rectangle myRectTextView;
      private bool myShouldCustomPaint;


      public LocalDim(VsEditPaneWindow owner)
        : this()
      {
        myOwner = owner;
      }


      public Rectangle RectClient{
        get
        {
          InitIfNeeded();
          return myRectClient;
        }
      }

      public Rectangle RectErrorStripe{
        get
        {
          InitIfNeeded();
          return myRectErrorStripe;
        }
      }

      public Rectangle RectScrollCorner{
        get
        {
          InitIfNeeded();
          return myRectScrollCorner;
        }
      }

      public Rectangle RectScrollHorz{
        get
        {
          InitIfNeeded();
          return myRectScrollHorz;
        }
      }

      public Rectangle RectScrollVert{
        get
        {
          InitIfNeeded();
          return myRectScrollVert;
        }
      }

      public Rectangle RectSplitter{
        get
        {
          InitIfNeeded();
          return myRectSplitter;
        }
      }

      public Rectangle RectTextView{
        get
        {
          InitIfNeeded();
          return myRectTextView;
        }
      }

      public bool ShouldCustomPaint{
        get
        {
          InitIfNeeded();
          return myShouldCustomPaint;
        }
      }


      public void InitIfNeeded()
      {
        // A zero client rectangle is replaced by 1×1 below, so after one run this check always
        // returns early and the same struct is never recomputed.
        if (myRectClient != default(Rectangle))
          return;

        // Scrollbars are rebound first, so the handle checks below see which scrollbars currently
        // exist.
        myOwner.ReAttachScrollbars();

        Rectangle clientRect = User32Dll.Helpers.GetClientRect(myOwner.Handle);
        if (clientRect == default(Rectangle))
        {
          clientRect = new Rectangle(default(Point), new Size(1, 1));
        }


        int vssbWidth = SystemInformation.VerticalScrollBarWidth;
        int hssbHeight = SystemInformation.HorizontalScrollBarHeight;

        // Scrollbars are shown/hidden instantly rather than on resizing
        int wvertSBar = myOwner.ScrollVert.Handle != IntPtr.Zero ? vssbWidth : 0;
        int hhorzSBar = myOwner.ScrollHorz.Handle != IntPtr.Zero ? hssbHeight : 0;

        // The full client rectangle is stored before the docking below shrinks clientRect.
        myRectClient = clientRect;

        // Left and right stripes are carved off the full client area first, so they span its whole
        // height beside the scrollbars.
        if (myOwner.IsErrorStripeVisible)
        {
          if (VsErrorStripeControlWhidbey.IsDockedAtRight)
          {
            myRectErrorStripe = Rects_Dock(
              ref clientRect, DockStyle.Right, vssbWidth);
          }
          else if (VsErrorStripeControlWhidbey.IsDockedAtLeft)
          {
            // One pixel extra needed to ensure that merged outer borders of stripe & editor won't ‘overlap’ onto text editor.
            myRectErrorStripe = Rects_Dock(
              ref clientRect, DockStyle.Left, vssbWidth + 1);
          }
        }

        // Example with 17-pixel scrollbars and a right stripe on a 500×300 client: the stripe
        // takes (483,0,17,300); the right column (466,0,17,300) gives the splitter at the top, a
        // corner (466,283,17,17) at the bottom and the vertical scrollbar between; the horizontal
        // scrollbar takes (0,283,466,17) and the text view (0,0,466,283).
        Rectangle rightColumn = Rects_Dock(ref clientRect, DockStyle.Right, wvertSBar);
        // Without a vertical scrollbar the column has zero width, so the splitter, corner and
        // vertical scrollbar all come out empty.
        myRectSplitter = Rects_Dock(ref rightColumn, DockStyle.Top, SplitterHeight);
        myRectScrollCorner = Rects_Dock(
          ref rightColumn, DockStyle.Bottom, hhorzSBar);
        myRectScrollVert = rightColumn;

        myRectScrollHorz = Rects_Dock(
          ref clientRect, DockStyle.Bottom, hhorzSBar);

        myRectTextView = clientRect;

        // Corner-docked stripes are placed after the scrollbars: bottom-right takes the scroll
        // corner when it has area and clears the corner, otherwise it cuts a strip off the bottom
        // of the vertical scrollbar; top-right cuts one off its top.
        if (myOwner.IsErrorStripeVisible)
        {
          if (VsErrorStripeControlWhidbey.IsDockedAtBottomRight)
          {
            if (myRectScrollCorner.Width > 0 && myRectScrollCorner.Height > 0)
            {
              myRectErrorStripe = myRectScrollCorner;
              myRectScrollCorner = new Rectangle(default(Point), default(Size));
            }
            else
            {
              myRectErrorStripe = Rects_Dock(
                ref myRectScrollVert, DockStyle.Bottom, hssbHeight);
            }
          }
          else if (VsErrorStripeControlWhidbey.IsDockedAtTopRight)
          {
            myRectErrorStripe = Rects_Dock(
              ref myRectScrollVert, DockStyle.Top, hssbHeight);
          }
        }
        myShouldCustomPaint = true;
      }
    }
  }
}
