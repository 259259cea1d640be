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

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern bool EndPaint(IntPtr hWnd, ref PAINTSTRUCT lpPaint);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr GetAncestor(IntPtr hwnd, GetAncestorFlags gaFlags);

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
  }

  [Flags]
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
  }
}
