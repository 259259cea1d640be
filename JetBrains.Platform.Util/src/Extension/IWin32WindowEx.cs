/*
 * Win32 helpers for a WinForms IWin32Window, all working on its native handle: reading its
 * rectangle, checking that the handle still names a live window, and disabling input to it for a
 * scoped period.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Annotations;

namespace JetBrains.Extension
{
  public static class IWin32WindowEx
  {
    public static Rectangle GetBounds([NotNull] this IWin32Window window)
    {
      if (window == null)
        throw new ArgumentNullException("window");

      return Win32Declarations.GetWindowRect(window.Handle);
    }

    public static unsafe bool IsValidWindow([CanBeNull] this IWin32Window thіs)
    {
      // Returns false on null, on a zero handle, or when IsWindow reports the handle is no longer
      // a window, so it can be called on any reference.
      if (thіs == null)
        return false;
      if (thіs.Handle == IntPtr.Zero)
        return false;
      if (User32Dll.IsWindow((void*) thіs.Handle) == 0)
        return false;
      return true;
    }

    public static unsafe IDisposable PushDisable([NotNull] this IWin32Window window)
    {
      // The handle is read once and captured, so both bracket actions target the same window. The
      // bracket's two actions disable input with EnableWindow(hWnd, 0) and restore it with
      // EnableWindow(hWnd, 1).
      void* hWnd = (void*) window.Handle;
      return Disposable.CreateBracket(
        () => User32Dll.EnableWindow(hWnd, 0),
        () => User32Dll.EnableWindow(hWnd, 1));
    }
  }
}
