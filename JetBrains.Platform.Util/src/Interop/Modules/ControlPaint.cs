/*
 * Paints a status bar background by trying the themed painter first; only when it reports failure
 * is the clip rectangle filled with the system control colour.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi.Modules.UI;

namespace JetBrains.Interop.Modules {
  public static class ControlPaint {
    public static void PaintStatusBarBackground(nint hwnd, [NotNull] Graphics g, Rectangle rectArea, Rectangle rectClip) {
      if (g == null) {
        throw new ArgumentNullException("g");
      }

      if (ControlPaintUnsafe.PaintStatusBarBackgroundTheme(hwnd, g, rectArea, rectClip)) {
        return;
      }
      
      g.FillRectangle(SystemBrushes.Control, rectClip);
    }
  }
}
