using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using JetBrains.Interop.WinApi.Declarations.Structures;
using JetBrains.Interop.WinApi.Interfaces;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Raw P/Invoke over user32; window handles are untyped pointers. <see cref="Helpers"/> holds the
  /// managed-friendly wrappers over these calls.
  /// </summary>
  public static class User32Dll
  {
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe IntPtr DispatchMessageW(MSG* lpmsg);

    /// <summary>
    /// Destroys an icon handle (e.g. one SHGetFileInfoW returned); nonzero on success.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int DestroyIcon(void* hIcon);

    /// <summary>
    /// bEnable is a BOOL; returns nonzero if the window was disabled before the call.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int EnableWindow(void* hWnd, int bEnable);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int EnumWindows(EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* GetFocus();

    /// <summary>
    /// With a null instance, lpCursorName is the id of a system cursor (<see cref="StockCursors"/>); returns the
    /// shared cursor handle, or null where there is none.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern IntPtr LoadCursorW(IntPtr hInstance, IntPtr lpCursorName);

    /// <summary>
    /// The hook code of a message that was only peeked at, not taken from the queue.
    /// </summary>
    public const int HC_NOREMOVE = 3;

    /// <summary>
    /// The WM_SIZE wParam sent to all pop-up windows when another window is restored to its former size.
    /// </summary>
    public const int SIZE_MAXSHOW = 3;

    /// <summary>
    /// The gaFlags value asking for the root window (<see cref="GetAncestorFlags.GA_ROOT"/>).
    /// </summary>
    public const uint GA_ROOT = (uint)GetAncestorFlags.GA_ROOT;

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* GetAncestor(void* hwnd, uint gaFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int GetCursorPos(POINT* lpPoint);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int EnumChildWindows(void* hWndParent, EnumWindowsProc lpEnumFunc, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int GetClientRect(void* hWnd, RECT* lpRect);

    /// <summary>
    /// A null rectangle stands for the whole client area.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int InvalidateRect(void* hWnd, RECT* lpRect, int bErase);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int GetWindowRect(void* hWnd, RECT* lpRect);

    /// <summary>
    /// A null window stands for the screen. Returns the offsets packed into an int, 0 on failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int MapWindowPoints(void* hWndFrom, void* hWndTo, POINT* lpPoints, uint cPoints);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int ScreenToClient(void* hWnd, POINT* lpPoint);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int ClientToScreen(void* hWnd, POINT* lpPoint);

    /// <summary>
    /// idThread 0 asks for the foreground thread; pgui->cbSize must be set. Returns nonzero on success.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int GetGUIThreadInfo(uint idThread, GUITHREADINFO* pgui);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int IsWindowEnabled(void* hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* GetForegroundWindow();

    /// <summary>
    /// The active window of the calling thread's message queue; null when it has none.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* GetActiveWindow();

    /// <summary>
    /// Returns the window that was active before.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe void* SetActiveWindow(void* hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int DestroyWindow(void* hWnd);

    /// <summary>
    /// Waits for a message of the thread's queue; 0 on WM_QUIT, -1 on error.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int GetMessageW(MSG* lpMsg, void* hWnd, uint wMsgFilterMin, uint wMsgFilterMax);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int GetCursorInfo(CURSORINFO* pci);

    [DllImport("user32.dll", EntryPoint = "SetWindowLongPtrW", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe void* SetWindowLongPtrW(void* hWnd, GetWindowLongOffsets nIndex, void* dwNewLong);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int GetWindowTextW(void* hWnd, char* lpString, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int GetWindowTextLengthW(void* hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int GetClassNameW(void* hWnd, char* lpClassName, int nMaxCount);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int EnumThreadWindows(uint dwThreadId, EnumWindowsProc lpfn, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int SetForegroundWindow(void* hWnd);

    /// <summary>
    /// Returns the window that had the focus before.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* SetFocus(void* hWnd);

    /// <summary>
    /// Returns nonzero if the window was visible before the call.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int ShowWindow(void* hWnd, ShowWindowCommands nCmdShow);

    /// <summary>
    /// The high bit of the result is set while the key is down.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern short GetKeyState(int nVirtKey);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* GetParent(void* hWnd);

    /// <summary>
    /// The child control of the dialog (or any parent window) with the given control identifier; null if it has none.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* GetDlgItem(void* hDlg, int nIDDlgItem);

    /// <summary>
    /// A system metric or configuration setting (SM_ constants), in pixels for dimensions.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int GetSystemMetrics(int nIndex);

    /// <summary>
    /// Exists in 64-bit user32 only; a 32-bit process gets EntryPointNotFoundException.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe IntPtr GetWindowLongPtrW(void* hWnd, GetWindowLongOffsets nIndex);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe IntPtr SetWindowLongPtrW(void* hWnd, GetWindowLongOffsets nIndex, IntPtr dwNewLong);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe uint GetWindowThreadProcessId(void* hWnd, uint* lpdwProcessId);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int IsChild(void* hWndParent, void* hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int IsWindow(void* hWnd);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int IsWindowVisible(void* hWnd);

    /// <summary>
    /// uType is a combination of <see cref="MessageBoxFlags"/>; the result is a <see cref="DialogBoxCommandId"/>, or 0 on failure.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int MessageBoxW(void* hWnd, string lpText, string lpCaption, uint uType);

    /// <summary>
    /// Waits for one of the handles or for input in the thread's queue (the wake mask); returns the index of the signalled
    /// handle, or nCount when input arrived.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe uint MsgWaitForMultipleObjectsEx(uint nCount, void** pHandles, uint dwMilliseconds, uint dwWakeMask, uint dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int PeekMessageW(MSG* lpMsg, void* hWnd, uint wMsgFilterMin, uint wMsgFilterMax, uint wRemoveMsg);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int PostMessageW(void* hWnd, WindowsMessages Msg, IntPtr wParam, IntPtr lParam);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe IntPtr SendMessageW(void* hWnd, WindowsMessages Msg, IntPtr wParam, IntPtr lParam);

    /// <summary>
    /// Takes effect only on a window with WS_EX_LAYERED; bAlpha 0 is transparent, 255 opaque.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int SetLayeredWindowAttributes(void* hwnd, uint crKey, byte bAlpha, SetLayeredWindowAttributesFlags dwFlags);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int TranslateMessage(MSG* lpMsg);

    /// <summary>
    /// The window must have <see cref="WindowExStyles.WS_EX_LAYERED"/> set before the call.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int UpdateLayeredWindow(void* hwnd, void* hdcDst, POINT* pptDst, SIZE* psize, void* hdcSrc, POINT* pptSrc, uint crKey, BLENDFUNCTION* pblend, UpdateLayeredWindowFlags dwFlags);

    /// <summary>
    /// A null rectangle validates the whole client area.
    /// </summary>
    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int ValidateRect(void* hWnd, RECT* lpRect);

    [DllImport("user32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* WindowFromPoint(POINT Point);

    public delegate int EnumWindowsProc(IntPtr hwnd, IntPtr lParam);

    /// <summary>
    /// Managed-friendly wrappers: handles as <see cref="IntPtr"/>, BOOLs as <see cref="bool"/>.
    /// </summary>
    public static class Helpers
    {
      /// <summary>
      /// The cursor position in screen coordinates.
      /// </summary>
      public static unsafe POINT GetCursorInfo()
      {
        POINT pt;
        GetCursorPos(&pt);
        return pt;
      }

      /// <summary>
      /// The screen point in the client coordinates of the window.
      /// </summary>
      public static unsafe System.Drawing.Point ScreenToClient(IntPtr hwnd, System.Drawing.Point ptScreen)
      {
        POINT pt = ptScreen;
        User32Dll.ScreenToClient((void*)hwnd, &pt);
        return pt;
      }

      /// <summary>
      /// The client point of the window in screen coordinates.
      /// </summary>
      public static unsafe System.Drawing.Point ClientToScreen(IntPtr hwnd, System.Drawing.Point ptClient)
      {
        POINT pt = ptClient;
        User32Dll.ClientToScreen((void*)hwnd, &pt);
        return pt;
      }

      /// <summary>
      /// The screen rectangle in the client coordinates of the window (moved, same size).
      /// </summary>
      public static System.Drawing.Rectangle ScreenToClient(IntPtr hwnd, System.Drawing.Rectangle rcScreen)
      {
        return new System.Drawing.Rectangle(ScreenToClient(hwnd, rcScreen.Location), rcScreen.Size);
      }

      /// <summary>
      /// The client rectangle of the window in screen coordinates (moved, same size).
      /// </summary>
      public static System.Drawing.Rectangle ClientToScreen(IntPtr hwnd, System.Drawing.Rectangle rcClient)
      {
        return new System.Drawing.Rectangle(ClientToScreen(hwnd, rcClient.Location), rcClient.Size);
      }

      public static unsafe bool IsWindow(IntPtr hwnd)
      {
        return User32Dll.IsWindow((void*)hwnd) != 0;
      }

      public static unsafe bool IsWindowVisible(IntPtr hwnd)
      {
        return User32Dll.IsWindowVisible((void*)hwnd) != 0;
      }

      /// <summary>
      /// The window that has the keyboard focus on the calling thread; zero when none.
      /// </summary>
      public static unsafe IntPtr GetFocus()
      {
        return (IntPtr)User32Dll.GetFocus();
      }

      /// <summary>
      /// The parent or owner window; zero for a top-level window without an owner.
      /// </summary>
      public static unsafe IntPtr GetParent(IntPtr hwnd)
      {
        return (IntPtr)User32Dll.GetParent((void*)hwnd);
      }

      /// <summary>
      /// The child window of the parent with the given control identifier; zero if it has none.
      /// </summary>
      public static unsafe IntPtr GetDlgItem(IntPtr hwndParent, int id)
      {
        return (IntPtr)User32Dll.GetDlgItem((void*)hwndParent, id);
      }

      /// <summary>
      /// Lists the top-level windows of all processes on the current desktop, in Z order.
      /// </summary>
      public static List<IntPtr> GetTopLevelWindowHandles()
      {
        var result = new List<IntPtr>();
        EnumWindowsProc callback = (hwnd, lParam) =>
          {
            result.Add(hwnd);
            return 1;
          };
        EnumWindows(callback, IntPtr.Zero);
        GC.KeepAlive(callback);
        return result;
      }

      public static unsafe int GetWindowProcessId(IntPtr hwnd)
      {
        uint processId = 0;
        GetWindowThreadProcessId((void*)hwnd, &processId);
        return (int)processId;
      }

      public static unsafe bool PostMessage(IntPtr hwnd, WindowsMessages message, IntPtr wParam, IntPtr lParam)
      {
        return PostMessageW((void*)hwnd, message, wParam, lParam) != 0;
      }

      public static unsafe bool IsWindowEnabled(IntPtr hwnd)
      {
        return User32Dll.IsWindowEnabled((void*)hwnd) != 0;
      }

      public static unsafe void EnableWindow(IntPtr hwnd)
      {
        User32Dll.EnableWindow((void*)hwnd, 1);
      }

      public static unsafe void DisableWindow(IntPtr hwnd)
      {
        User32Dll.EnableWindow((void*)hwnd, 0);
      }

      /// <summary>
      /// The top-level windows the thread has created.
      /// </summary>
      public static List<IntPtr> GetThreadTopLevelWindowHandles(uint threadId)
      {
        var result = new List<IntPtr>();
        EnumWindowsProc callback = (hwnd, lParam) =>
          {
            result.Add(hwnd);
            return 1;
          };
        EnumThreadWindows(threadId, callback, IntPtr.Zero);
        GC.KeepAlive(callback);
        return result;
      }

      /// <summary>
      /// The window's rectangle in screen coordinates; empty when the call fails.
      /// </summary>
      public static unsafe System.Drawing.Rectangle GetWindowRect(IntPtr hwnd)
      {
        RECT rect;
        if (User32Dll.GetWindowRect((void*)hwnd, &rect) == 0)
          return System.Drawing.Rectangle.Empty;
        return System.Drawing.Rectangle.FromLTRB(rect.left, rect.top, rect.right, rect.bottom);
      }

      public static unsafe string GetWindowText(IntPtr hwnd)
      {
        int length = GetWindowTextLengthW((void*)hwnd);
        if (length <= 0)
          return "";
        var buffer = new char[length + 1];
        fixed (char* pBuffer = buffer)
        {
          int copied = GetWindowTextW((void*)hwnd, pBuffer, buffer.Length);
          return new string(pBuffer, 0, Math.Max(0, copied));
        }
      }

      /// <summary>
      /// The name of the window's class (at most 256 characters).
      /// </summary>
      public static unsafe string GetWindowClassName(IntPtr hwnd)
      {
        char* buffer = stackalloc char[257];
        int copied = GetClassNameW((void*)hwnd, buffer, 257);
        return new string(buffer, 0, Math.Max(0, copied));
      }

      /// <summary>
      /// The client rectangle of the window (its left and top are 0); empty when the call fails.
      /// </summary>
      public static unsafe System.Drawing.Rectangle GetClientRect(IntPtr hwnd)
      {
        RECT rect = new RECT();
        User32Dll.GetClientRect((void*)hwnd, &rect);
        return rect;
      }

      /// <summary>
      /// Lists the child windows of the window, all levels down.
      /// </summary>
      public static unsafe List<IntPtr> GetChildWindowHandles(IntPtr hwnd)
      {
        var result = new List<IntPtr>();
        EnumWindowsProc callback = (hwndChild, lParam) =>
          {
            result.Add(hwndChild);
            return 1;
          };
        EnumChildWindows((void*)hwnd, callback, IntPtr.Zero);
        GC.KeepAlive(callback);
        return result;
      }

      /// <summary>
      /// A null rectangle invalidates the whole client area.
      /// </summary>
      public static unsafe bool InvalidateRect(IntPtr hwnd, System.Drawing.Rectangle? rect, bool erase)
      {
        if (rect == null)
          return User32Dll.InvalidateRect((void*)hwnd, null, erase ? 1 : 0) != 0;
        RECT rc = rect.Value;
        return User32Dll.InvalidateRect((void*)hwnd, &rc, erase ? 1 : 0) != 0;
      }

      public static unsafe IntPtr SendMessageW(IntPtr hwnd, WindowsMessages message, IntPtr wParam, IntPtr lParam)
      {
        return User32Dll.SendMessageW((void*)hwnd, message, wParam, lParam);
      }

      public static unsafe bool ShowWindow(IntPtr hwnd, ShowWindowCommands command)
      {
        return User32Dll.ShowWindow((void*)hwnd, command) != 0;
      }

      /// <summary>
      /// The focused window of the foreground thread when that window belongs to this process (the
      /// focus may be on another thread of it than the caller's); null otherwise.
      /// </summary>
      public static unsafe void* GetFocusOnAnyThreadInOurProcess()
      {
        var gui = GUITHREADINFO.NewWithSize();
        if (GetGUIThreadInfo(0, &gui) == 0 || gui.hwndFocus == null)
          return null;
        uint processId = 0;
        GetWindowThreadProcessId(gui.hwndFocus, &processId);
        return processId == (uint)System.Diagnostics.Process.GetCurrentProcess().Id ? gui.hwndFocus : null;
      }

      /// <summary>
      /// Sets or clears the given extended style bits, leaving the other bits as they are.
      /// </summary>
      public static unsafe void SetWindowExStyle(void* hwnd, WindowExStyles style, bool set)
      {
        var old = (WindowExStyles)(ulong)GetWindowLongPtrW(hwnd, GetWindowLongOffsets.GWL_EXSTYLE);
        var updated = set ? old | style : old & ~style;
        if (updated != old)
          SetWindowLongPtrW(hwnd, GetWindowLongOffsets.GWL_EXSTYLE, (IntPtr)(long)(ulong)updated);
      }

      /// <summary>
      /// The same for a window given by its WinForms wrapper.
      /// </summary>
      public static unsafe void SetWindowExStyle(System.Windows.Forms.IWin32Window window, WindowExStyles style, bool set)
      {
        if (window == null)
          throw new ArgumentNullException("window");
        SetWindowExStyle((void*)window.Handle, style, set);
      }
    }
  }
}
