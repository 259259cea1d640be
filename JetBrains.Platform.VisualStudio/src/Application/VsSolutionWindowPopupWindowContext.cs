/*
 * Popup context for a solution-window DTE window. It positions popups at the centre of that
 * window: it tracks the live window handle when that handle is valid, otherwise uses a fixed
 * rectangle from the window's reported bounds, and otherwise falls back to the middle of the main
 * window. It also has static helpers that build a FORMATETC and read a STGMEDIUM from an OLE
 * IDataObject.
 */
using System;
using JetBrains.ActionManagement; 
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.Util;
using JetBrains.WindowManagement;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rect = System.Windows.Rect;


namespace JetBrains.VsIntegration.Application
{
  using System;
  using Microsoft.VisualStudio.OLE.Interop;

  internal class VsSolutionWindowPopupWindowContext : VsWindowPopupWindowContext
  {
    public VsSolutionWindowPopupWindowContext(Lifetime lifetime, EnvDTE.Window window, IActionManager actionManager, IMainWindow mainWindow, WindowsMessageHookManager windowsMessageHookManager) : 
      base(lifetime, window, actionManager, mainWindow, windowsMessageHookManager)
    {
    }

    /// <summary>Creates a new layouter respected to the popup window.</summary>
    /// <param name="lifetime">Lifetime for <see cref="T:JetBrains.UI.IPopupLayouter"/> instance.</param>
    public override unsafe IPopupLayouter CreateLayouter(Lifetime lifetime)
    {
      // A context without a DTE window centres popups on the main window.
      if (this.Window == null)
        return MainWindowLayouter.CreateCenteredMiddle(lifetime, this.myMainWindow, this.myWindowsMessageHookManager);

      try
      {

        Anchoring2D[] AnchoringArray = new Anchoring2D[] { new Anchoring2D(Anchoring.Center, Anchoring.Center) };
        // IsWindow confirms the handle still names a live window. Only then does the layouter
        // follow the window through the message hook manager.
        void* lpWnd = (void*)this.Window.HWnd;
        if (lpWnd != null && JetBrains.Interop.WinApi.User32Dll.IsWindow(lpWnd) != 0)
          return new JetBrains.UI.DockingLayouter(lifetime, new JetBrains.UI.WindowAnchoringRect(lifetime, lpWnd, this.myWindowsMessageHookManager), AnchoringArray, 0, true);
        // The rectangle is a snapshot of the DTE bounds and does not follow later moves or
        // resizes.
        Rect rect = new Rect(new Point(this.Window.Left, this.Window.Top), new Size(this.Window.Width, this.Window.Height));
        return new DockingLayouter(lifetime, new StaticAnchoringRect(lifetime, rect), AnchoringArray, 0, true);
      }
      catch (Exception ex)
      {
        // Any failure while reading window properties is logged, and the popup falls back to the
        // main-window centre.
        Logger.LogException(ex);
        return JetBrains.WindowManagement.MainWindowLayouter.CreateCenteredMiddle(lifetime, this.myMainWindow, this.myWindowsMessageHookManager);
      }
    }

    // Helper functions
    public static STGMEDIUM GetData(IDataObject pDataObject, ref FORMATETC fmtetc)
    {
      // The interop GetData takes arrays, so the single format and medium are wrapped in
      // one-element arrays. The format is copied back because it is passed by ref.
      FORMATETC[] fmtetc1 = new FORMATETC[1];
      fmtetc1[0] = fmtetc;
      STGMEDIUM[] stgmedium1 = new STGMEDIUM[1];
      pDataObject.GetData(fmtetc1, stgmedium1);
      fmtetc = fmtetc1[0];
      return stgmedium1[0];
    }

    public static FORMATETC CreateFormatEtc(ushort iFormat)
    {
      // Builds a format descriptor for the given clipboard format, with no target device and
      // lindex -1.
      return new FORMATETC()
      {
        cfFormat = iFormat,
        ptd = IntPtr.Zero,
        dwAspect = 1u,
        lindex = -1,
        tymed = 1u
      };
    }
  }
}
