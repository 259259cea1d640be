using System;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;

using JetBrains.Annotations;
using JetBrains.Interop.WinApi;

namespace JetBrains.UI.Avalon
{
  public static class Helpers
  {
    public enum NoWindowHandleAction { Ignore, Throw }

    public static bool Glassify([NotNull] Window window, bool enable, NoWindowHandleAction action)
    {
      if (window == null)
        throw new ArgumentNullException("window");

      var handle = new WindowInteropHelper(window).Handle;

      // A window whose native handle has not been created yet gives a zero handle; the caller
      // chooses whether that quietly returns false or throws.
      if (handle == IntPtr.Zero)
        switch (action)
        {
        case NoWindowHandleAction.Ignore:
          return false;

        case NoWindowHandleAction.Throw:
          throw new InvalidOperationException(string.Format("Cannot glassify a window that does not have a handle."));

        default:
          throw new ArgumentOutOfRangeException("action");
        }
      
      if (!UI.Interop.Helpers.CanGlassify(handle))
      {
        return false;
      }

      // unless we set this, the transparency will be replaced by a fixed color in WM_ERASEBKGND
      // we change the windows clear color to make it transparent
      window.Background = Brushes.Transparent;
      HwndSource.FromHwnd(handle).CompositionTarget.BackgroundColor = Colors.Transparent;

      return Glassify(handle, enable);
    }

    public static bool Glassify(IntPtr handle, bool enable)
    {
      if (handle == IntPtr.Zero)
        throw new ArgumentNullException("handle");

      // DWM exists only on Windows NT 6.0 and later, so earlier systems return false without
      // calling into it.
      if (Environment.OSVersion.Platform != PlatformID.Win32NT || Environment.OSVersion.Version < new Version(6, 0))
        return false;

      if (!Win32Declarations.DwmIsCompositionEnabled())
        return false;

      // Whole-surface margins extend the glass over the entire client area, and null margins take
      // it away again.
      var margins = enable ? Win32Declarations.MARGINS.WholeSurface : Win32Declarations.MARGINS.Null;

      //allow dwm to extend in the window client area in order to make the glass show
      var hresult = Win32Declarations.DwmExtendFrameIntoClientArea(handle, margins);

      // A negative HRESULT means failure; zero or positive counts as success.
      return hresult >= 0;
    }
  }
}
