using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Win32 declarations in the handle-as-<see cref="IntPtr"/> style, with the few managed helpers built on them.
  /// </summary>
  public static class Win32Declarations
  {
    /// <summary>
    /// The hWndInsertAfter values of SetWindowPos that put a window above, or back below, all topmost windows.
    /// </summary>
    public const int HWND_TOPMOST = -1;
    public const int HWND_NOTOPMOST = -2;

    /// <summary>
    /// The class context of CoCreateInstance that loads the server's DLL into this process.
    /// </summary>
    public const uint CLSCTX_INPROC_SERVER = 0x1;

    /// <summary>
    /// Creates the COM object of the class and returns its interface; a failing HRESULT is thrown.
    /// </summary>
    [DllImport("ole32.dll", ExactSpelling = true, PreserveSig = false)]
    [return: MarshalAs(UnmanagedType.Interface)]
    public static extern object CoCreateInstance([In] ref Guid rclsid, [MarshalAs(UnmanagedType.IUnknown)] object pUnkOuter, uint dwClsContext, [In] ref Guid riid);

    /// <summary>
    /// The caret blink interval in milliseconds; not positive (INFINITE) when the caret does not blink.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int GetCaretBlinkTime();

    /// <summary>
    /// Copies the state of the 256 virtual keys into the buffer; bit 0x80 of a key's byte is set while the key is down.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    [return: MarshalAs(UnmanagedType.Bool)]
    public static extern bool GetKeyboardState(byte[] lpKeyState);

    /// <summary>
    /// The low-order word of a message parameter, unsigned.
    /// </summary>
    public static ushort LOWORD(uint value)
    {
      return (ushort)(value & 0xFFFF);
    }

    /// <summary>
    /// The low-order and high-order words of a message parameter as signed values (GET_X_LPARAM, GET_Y_LPARAM): screen
    /// coordinates left of or above the primary monitor are negative.
    /// </summary>
    public static int SignedLOWORD(IntPtr value)
    {
      return unchecked((short)value.ToInt64());
    }

    public static int SignedHIWORD(IntPtr value)
    {
      return unchecked((short)(value.ToInt64() >> 16));
    }

    /// <summary>
    /// A hook procedure; a negative code must be passed on to CallNextHookEx untouched.
    /// </summary>
    public delegate int HookProc(int code, IntPtr wParam, IntPtr lParam);

    public enum SYSTEM_INFORMATION_CLASS
    {
      SystemProcessInformation = 5,
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr BeginPaint(IntPtr hwnd, ref PAINTSTRUCT lpPaint);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int CallNextHookEx(IntPtr hhk, int nCode, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// The handle of a predefined system cursor (shared: never destroyed); zero where it cannot be loaded.
    /// </summary>
    public static IntPtr LoadCursor(StockCursors cursor)
    {
      return User32Dll.LoadCursorW(IntPtr.Zero, new IntPtr((int)cursor));
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmIsCompositionEnabled", ExactSpelling = true)]
    private static extern int DwmIsCompositionEnabled(out int pfEnabled);

    /// <summary>
    /// Whether desktop composition is on; false where the call fails.
    /// </summary>
    public static bool DwmIsCompositionEnabled()
    {
      int enabled;
      return DwmIsCompositionEnabled(out enabled) >= 0 && enabled != 0;
    }

    /// <summary>
    /// Widths of the window frame extended into the client area by <see cref="DwmExtendFrameIntoClientArea(IntPtr, MARGINS)"/>;
    /// a negative width extends it over the whole surface.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct MARGINS
    {
      public int cxLeftWidth;
      public int cxRightWidth;
      public int cyTopHeight;
      public int cyBottomHeight;

      public MARGINS(int left, int right, int top, int bottom)
      {
        cxLeftWidth = left;
        cxRightWidth = right;
        cyTopHeight = top;
        cyBottomHeight = bottom;
      }

      /// <summary>
      /// The frame covers the whole client area.
      /// </summary>
      public static readonly MARGINS WholeSurface = new MARGINS(-1, -1, -1, -1);

      /// <summary>
      /// No frame in the client area.
      /// </summary>
      public static readonly MARGINS Null = new MARGINS(0, 0, 0, 0);
    }

    [DllImport("dwmapi.dll", EntryPoint = "DwmExtendFrameIntoClientArea", ExactSpelling = true)]
    private static extern int DwmExtendFrameIntoClientArea(IntPtr hwnd, ref MARGINS pMarInset);

    /// <summary>
    /// Extends the window frame into the client area; returns the HRESULT (negative on failure).
    /// </summary>
    public static int DwmExtendFrameIntoClientArea(IntPtr hwnd, MARGINS margins)
    {
      return DwmExtendFrameIntoClientArea(hwnd, ref margins);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr GetAncestor(IntPtr hwnd, GetAncestorFlags gaFlags);

    /// <summary>
    /// Grows the client rectangle to the window rectangle for the given styles; nonzero on success.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern int AdjustWindowRectEx(ref RECT lpRect, uint dwStyle, int bMenu, uint dwExStyle);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern int CombineRgn(IntPtr hrgnDst, IntPtr hrgnSrc1, IntPtr hrgnSrc2, CombineRgnStyles iMode);

    [DllImport("gdi32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern IntPtr CreateRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);

    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern bool DeleteObject(IntPtr hObject);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr GetCapture();

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern bool ReleaseCapture();

    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern int ScrollWindowEx(IntPtr hWnd, int dx, int dy, ref RECT prcScroll, ref RECT prcClip, IntPtr hrgnUpdate, IntPtr prcUpdate, ScrollWindowFlags flags);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr SetCapture(IntPtr hWnd);

    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern IntPtr SetCursor(IntPtr hCursor);

    /// <summary>
    /// On success the system owns the region, so the caller must not delete it.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true, SetLastError = true)]
    public static extern int SetWindowRgn(IntPtr hWnd, IntPtr hRgn, bool bRedraw);

    [DllImport("shlwapi.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    private static extern IntPtr StrFormatByteSizeW(long qdw, System.Text.StringBuilder pszBuf, uint cchBuf);

    /// <summary>
    /// A byte count as short text in the system's units (e.g. "532 KB", "1.45 MB").
    /// </summary>
    public static string StrFormatByteSize(long size)
    {
      var buffer = new System.Text.StringBuilder(64);
      StrFormatByteSizeW(size, buffer, (uint)buffer.Capacity);
      return buffer.ToString();
    }

    [DllImport("kernel32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern uint GetCurrentThreadId();

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr GetDC(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr GetParent(IntPtr hWnd);

    [DllImport("user32.dll", EntryPoint = "GetWindowRect", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern bool GetWindowRect(IntPtr hWnd, out RECT lpRect);

    /// <summary>
    /// The window bounds in screen coordinates; throws <see cref="System.ComponentModel.Win32Exception"/> for a bad handle.
    /// </summary>
    public static Rectangle GetWindowRect(IntPtr hWnd)
    {
      RECT rect;
      if (!GetWindowRect(hWnd, out rect))
        throw new System.ComponentModel.Win32Exception();
      return rect;
    }

    [DllImport("user32.dll", EntryPoint = "MsgWaitForMultipleObjects", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    private static extern uint MsgWaitForMultipleObjects(uint nCount, IntPtr pHandles, bool fWaitAll, int dwMilliseconds, QS dwWakeMask);

    /// <summary>
    /// Waits until input of the wake mask arrives or the timeout elapses; with no handles pHandles is 0.
    /// </summary>
    public static uint MsgWaitForMultipleObjects(int nCount, int pHandles, bool fWaitAll, int dwMilliseconds, QS dwWakeMask)
    {
      return MsgWaitForMultipleObjects((uint)nCount, new IntPtr(pHandles), fWaitAll, dwMilliseconds, dwWakeMask);
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int ReleaseDC(IntPtr hWnd, IntPtr hDC);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr SetFocus(IntPtr hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SetWindowPosFlags uFlags);

    /// <summary>
    /// Returns the hook handle, or zero on failure with the last error set.
    /// </summary>
    [DllImport("user32.dll", EntryPoint = "SetWindowsHookExW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern IntPtr SetWindowsHookEx(HookType code, HookProc func, IntPtr hInstance, int threadID);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern bool UnhookWindowsHookEx(IntPtr hhook);

    /// <summary>
    /// Returns an NTSTATUS; 0xC0000004 (STATUS_INFO_LENGTH_MISMATCH) asks for a larger buffer.
    /// </summary>
    [DllImport("ntdll.dll", ExactSpelling = true)]
    public static extern int ZwQuerySystemInformation(SYSTEM_INFORMATION_CLASS SystemInformationClass, byte[] SystemInformation, uint SystemInformationLength, ref uint ReturnLength);

    /// <summary>
    /// The colour as a COLORREF (0x00BBGGRR), the form GDI takes.
    /// </summary>
    public static int ColorToRGB(Color color)
    {
      return color.R | (color.G << 8) | (color.B << 16);
    }

    /// <summary>
    /// Sets the colour of the device context's DC brush; returns the previous colour, or CLR_INVALID (-1) on failure.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern int SetDCBrushColor(IntPtr hdc, int crColor);

    /// <summary>
    /// The predefined GDI objects of <see cref="GetStockObject"/>.
    /// </summary>
    public enum StockObject
    {
      DC_BRUSH = 18,
    }

    /// <summary>
    /// A predefined (shared, never deleted) GDI object.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern IntPtr GetStockObject(StockObject fnObject);

    /// <summary>
    /// Fills the rectangle (right and bottom edges excluded) with the brush.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern int FillRect(IntPtr hDC, ref RECT lprc, IntPtr hbr);

    /// <summary>
    /// The kind of frame control DrawFrameControl draws (DFC_ constants).
    /// </summary>
    public enum FrameControlType : uint
    {
      Button = 4,
    }

    /// <summary>
    /// The state of the frame control DrawFrameControl draws (DFCS_ constants).
    /// </summary>
    [Flags]
    public enum FrameControlState : uint
    {
      ButtonPush = 0x0010,
    }

    /// <summary>
    /// Draws a frame control of the type and state in the rectangle.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool DrawFrameControl(IntPtr hdc, ref RECT lprc, FrameControlType uType, FrameControlState uState);

    /// <summary>
    /// Hides the caret of the window (which must own it); calls nest, each needs a ShowCaret.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool HideCaret(IntPtr hWnd);

    /// <summary>
    /// Shows the caret of the window again after HideCaret.
    /// </summary>
    [DllImport("user32.dll", ExactSpelling = true)]
    public static extern bool ShowCaret(IntPtr hWnd);

    /// <summary>
    /// Copies a rectangle of pixels from the source device context to the destination with the raster operation.
    /// </summary>
    [DllImport("gdi32.dll", ExactSpelling = true)]
    public static extern bool BitBlt(IntPtr hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, IntPtr hdcSrc, int nXSrc, int nYSrc, uint dwRop);
  }

  [Flags]
  /// <summary>
  /// How CombineRgn merges the two source regions.
  /// </summary>
  public enum CombineRgnStyles
  {
    RGN_OR = 2,
  }

  public enum SetWindowPosFlags : uint
  {
    SWP_NOSIZE = 0x0001,
    SWP_NOMOVE = 0x0002,
    SWP_NOZORDER = 0x0004,
    SWP_NOREDRAW = 0x0008,
    SWP_NOACTIVATE = 0x0010,
    SWP_FRAMECHANGED = 0x0020,
    SWP_SHOWWINDOW = 0x0040,
    SWP_HIDEWINDOW = 0x0080,
    SWP_NOCOPYBITS = 0x0100,
    SWP_NOOWNERZORDER = 0x0200,
    // The same flags under the names other callers give them.
    NoSize = SWP_NOSIZE,
    IgnoreSize = SWP_NOSIZE,
    NoMove = SWP_NOMOVE,
    IgnoreMove = SWP_NOMOVE,
    NoZOrder = SWP_NOZORDER,
    IgnoreZOrder = SWP_NOZORDER,
    DoNotRedraw = SWP_NOREDRAW,
    NoActivate = SWP_NOACTIVATE,
    DoNotActivate = SWP_NOACTIVATE,
    FrameChanged = SWP_FRAMECHANGED,
    ShowWindow = SWP_SHOWWINDOW,
    HideWindow = SWP_HIDEWINDOW,
    NoOwnerZOrder = SWP_NOOWNERZORDER,
    NoCopyBits = SWP_NOCOPYBITS,
  }
}
