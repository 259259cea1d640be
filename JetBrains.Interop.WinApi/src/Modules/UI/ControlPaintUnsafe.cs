using System;
using System.Drawing;
using JetBrains.Interop.WinApi.Declarations.Structures;

namespace JetBrains.Interop.WinApi.Modules.UI
{
  /// <summary>
  /// Themed painting through uxtheme.
  /// </summary>
  public static class ControlPaintUnsafe
  {
    /// <summary>
    /// Paints the status bar background of the current visual theme into the clip area; false when theming is unavailable or the drawing fails.
    /// </summary>
    public static unsafe bool PaintStatusBarBackgroundTheme(nint hwnd, Graphics g, Rectangle rectArea, Rectangle rectClip)
    {
      if (g == null)
        throw new ArgumentNullException("g");
      if (!UxThemeDll.IsAvailable())
        return false;

      void* hTheme = UxThemeDll.OpenThemeData((void*)hwnd, "STATUS");
      if (hTheme == null)
        return false;
      try
      {
        RECT rcArea = rectArea;
        RECT rcClip = rectClip;
        IntPtr hdc = g.GetHdc();
        try
        {
          // Part 0 is the status bar background itself.
          return UxThemeDll.DrawThemeBackground(hTheme, (void*)hdc, 0, 0, &rcArea, &rcClip) >= 0;
        }
        finally
        {
          g.ReleaseHdc(hdc);
        }
      }
      finally
      {
        UxThemeDll.CloseThemeData(hTheme);
      }
    }

    /// <summary>
    /// Paints the part in the state of the visual theme's class (e.g. "SCROLLBAR") into the area of the device context,
    /// clipped; false when theming is unavailable or the drawing fails.
    /// </summary>
    public static unsafe bool DrawThemeBackground(void* hwnd, void* hdc, string themeClass, int part, int state, Rectangle rectArea, Rectangle rectClip)
    {
      if (!UxThemeDll.IsAvailable())
        return false;

      void* hTheme = UxThemeDll.OpenThemeData(hwnd, themeClass);
      if (hTheme == null)
        return false;
      try
      {
        RECT rcArea = rectArea;
        RECT rcClip = rectClip;
        return UxThemeDll.DrawThemeBackground(hTheme, hdc, part, state, &rcArea, &rcClip) >= 0;
      }
      finally
      {
        UxThemeDll.CloseThemeData(hTheme);
      }
    }
  }
}
