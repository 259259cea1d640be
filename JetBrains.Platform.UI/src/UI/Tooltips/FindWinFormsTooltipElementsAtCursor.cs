/*
 * Finds a tooltip for the WinForms window under the mouse hook. The hooked handle is tried first
 * as a Control and then as a NativeWindow, and it must implement ITooltipProvider. The cursor is
 * converted to that window's client coordinates for GetTooltip, and a non-null answer is wrapped
 * in a WinFormsTooltipElement.
 */
using System.Diagnostics.CodeAnalysis;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using System.Linq;

namespace JetBrains.UI.Tooltips
{
  [SuppressMessage("Microsoft.Performance", "CA1812:AvoidUninstantiatedInternalClasses")]
  [Tooltips.ExportFindTooltipElementsAtCursorAttruibute]
  class FindWinFormsTooltipElementsAtCursor : Tooltips.IFindTooltipElementsAtCursor
  {
    [CanBeNull]
    static unsafe ITooltipProvider TryGetWinFormsTooltipProvider([NotNull] MOUSEHOOKSTRUCT* pMouseHook)
    {
      var control = System.Windows.Forms.Control.FromHandle((System.IntPtr)pMouseHook->hwnd) as Tooltips.ITooltipProvider;
      if (control != null)
        return control;

      // The NativeWindow lookup covers handles subclassed without a Control wrapper.
      var os = System.Windows.Forms.NativeWindow.FromHandle((System.IntPtr)pMouseHook->hwnd) as Tooltips.ITooltipProvider;
      if (os != null)
        return os;

      return null;
    }

    unsafe Tooltips.ITooltipElement Tooltips.IFindTooltipElementsAtCursor.TryFindElementUnderCursor(
      Lifetime lifetime, MOUSEHOOKSTRUCT* pMouseHook)
    {
      // try to get the WinForms tooltip info from the element that is at the current
      // cursor's position

      var w = TryGetWinFormsTooltipProvider(pMouseHook);
      if (w == null)
      {
        return null;
      }

      var tti = w.GetTooltip(lifetime, User32Dll.Helpers.ScreenToClient((System.IntPtr)pMouseHook->hwnd, (Point)pMouseHook->pt));
      // A provider with no tooltip at that point yields no element.
      if (tti == null)
      {
        return null;
      }

      return new WinFormsTooltipElement(lifetime, pMouseHook->hwnd, (Point)pMouseHook->pt, tti, w);
    }
  }
}
