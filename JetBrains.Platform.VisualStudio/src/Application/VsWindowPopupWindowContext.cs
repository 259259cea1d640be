/*
 * Base popup context tied to an optional DTE window. It turns selection-change and deactivation
 * notifications into PopupWindowContext events, and each of these also fires the any-other-action
 * event. Popups are docked at the centre of the DTE window: live tracking is used when the window
 * handle is valid, a static rectangle from the DTE bounds is used otherwise, and main-window
 * centring is used when no window exists or reading it fails.
 */
using System;
using System.Drawing;
using System.Windows.Automation;
using EnvDTE;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Util;   
using JetBrains.WindowManagement;
using Window = EnvDTE.Window;
using Point = System.Windows.Point;
using Size = System.Windows.Size;
using Rect = System.Windows.Rect;

namespace JetBrains.VsIntegration.Application
{
  using System;
  using Microsoft.VisualStudio.OLE.Interop;

  internal class VsWindowPopupWindowContext : PopupWindowContext
  {
    /// <summary>
    /// May be null, in which case every layout falls back to the main window.
    /// </summary>
    private readonly Window myWindow;
    [NotNull]
    protected readonly IMainWindow myMainWindow;
    [NotNull]
    protected readonly WindowsMessageHookManager myWindowsMessageHookManager;

    [CanBeNull]
    public Window Window
    {
      get
      {
        return myWindow;
      }
    }

    public VsWindowPopupWindowContext(Lifetime lifetime, Window window, IActionManager actionManager, IMainWindow mainWindow, WindowsMessageHookManager windowsMessageHookManager)
      : base(lifetime, actionManager)
    {
      myWindow = window;
      myMainWindow = mainWindow;
      myWindowsMessageHookManager = windowsMessageHookManager;
    }

    public void OnSelectionChanged()
    {
      // FireAnyOtherAction follows the specific event so that listeners for any activity are also
      // told.
      FireSelectionChanged();
      FireAnyOtherAction();
    }

    public void OnDeactivate()
    {
      FireDeactivated();
      FireAnyOtherAction();
    }

    /// <summary>
    /// Each call builds a new layouter bound to the given lifetime.
    /// </summary>
    public override unsafe IPopupLayouter CreateLayouter(Lifetime lifetime)
    {
      if (myWindow == null)
        return MainWindowLayouter.CreateCenteredMiddle(lifetime, myMainWindow, myWindowsMessageHookManager);
      
      try
      {
        Anchoring2D[] AnchoringArray = new Anchoring2D[] { new Anchoring2D(Anchoring.Center, Anchoring.Center) };
        // A zero handle or a window that IsWindow rejects skips live tracking.
        void* lpWnd = (void*)myWindow.HWnd;
        if ((lpWnd != null) && User32Dll.IsWindow(lpWnd) != 0)
          return new DockingLayouter(lifetime, new WindowAnchoringRect(lifetime, lpWnd, myWindowsMessageHookManager), AnchoringArray, 0, true);
        
        // Used when the handle is not usable; the rectangle is taken from the DTE Left, Top, Width
        // and Height at this moment.
        Rect rect = new Rect(new Point(myWindow.Left, myWindow.Top), new Size(myWindow.Width, myWindow.Height));
        return new DockingLayouter(lifetime, new StaticAnchoringRect(lifetime, rect), AnchoringArray, 0, true);
      }
      catch (Exception exception)
      {
        // Exceptions from the DTE window are logged rather than thrown, so a popup still gets a
        // layout.
        Logger.LogException(exception);
        return MainWindowLayouter.CreateCenteredMiddle(lifetime, myMainWindow, myWindowsMessageHookManager);
      }
    }
  }
}
