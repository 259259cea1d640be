/*
 * Tooltip element backed by a native window handle, which it uses to decide whether the element is
 * still valid and to map screen points into the window's client coordinates.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CrossFramework;
using Point = System.Drawing.Point;

namespace JetBrains.UI.Tooltips
{
  public class WinFormsTooltipElement : TooltipElement
  {
    [CanBeNull] public readonly ITooltipProvider TooltipProvider;
    public readonly unsafe void* Hwnd;

    public unsafe WinFormsTooltipElement([NotNull] Lifetime lifetime, [NotNull] void* hwnd, Point ptScreen, [NotNull] ITooltipInfo tooltipinfo, [CanBeNull] ITooltipProvider provider)
      : base(lifetime, ptScreen, tooltipinfo)
    {
      this.Hwnd = hwnd;
      TooltipProvider = provider;
    }

    public override void AddExceptionData(Exception ex)
    {
      base.AddExceptionData(ex);
    }

    /// <summary>
    /// Invalid when the handle is zero, no longer names a window, or belongs to a disposed WinForms
    /// control.
    /// </summary>
    public override unsafe bool IsValid()
    {
      if (Hwnd == (void*) 0)
        return false;
      if (User32Dll.IsWindow(Hwnd) == 0)
        return false;

      // FromHandle gives null for windows not owned by WinForms, and those are accepted as valid.
      Control ctrl = Control.FromHandle((IntPtr) Hwnd);

      if (ctrl != null && ctrl.IsDisposed)
        return false;

      return true;
    }

    public override unsafe System.Windows.Point ScreenToClient(Point ptScreen)
    {
      POINT pt = (POINT) ptScreen;
      // A null source window maps from screen coordinates; when the call returns zero the origin
      // is used instead of the mapped point.
      Point ptLocal = (User32Dll.MapWindowPoints(null, Hwnd, &pt, 1) != 0) ? (Point) pt : new Point();

      return ptLocal.ToAvalonPoint96();
    }
  }
}
