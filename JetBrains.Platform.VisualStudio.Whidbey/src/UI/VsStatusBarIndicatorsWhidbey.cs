/*
 * Connects the product's status bar indicators to the native status bar of the main window. The
 * constructor finds the status bar window inside the main window and attaches a JetStatusBarShim
 * to it. It then flows the indicator list into the shim and the shim's visibility back into the
 * status bar model, both for the given lifetime.
 */
using System;
using System.Windows.Forms;
using JetBrains.Application;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Env;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupWindowManager;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.StatusBar;
using JetBrains.DataFlow;

using TimeSpan=System.TimeSpan;

namespace JetBrains.VsIntegration.Whidbey.UI
{
  public class VsStatusBarIndicatorsWhidbey
  {
    public VsStatusBarIndicatorsWhidbey(
      Lifetime lifetime,
      IStatusBar statusbar,
      IMainWindow mainWindow,
      ProductConfigurations productConfigurations, 
      JetPopupMenus jetPopupMenus, WindowsMessageHookManager windowsMessageHookManager, MainWindowPopupWindowContext mainWindowPopupWindowContext
      )
    {
      // Both lookups fail fast with InvalidOperationException, so this cannot be built before the
      // main window and its status bar exist.
      if (mainWindow.Handle == IntPtr.Zero)
        throw new InvalidOperationException(string.Format("Main window HWND not available."));

      IntPtr statusBarHwnd = JetStatusBarShim.FindStatusBarInMainWindow(mainWindow.Handle);
      if (statusBarHwnd == IntPtr.Zero)
        throw new InvalidOperationException(string.Format("Status bar not found in the main window."));

      var shim = new JetStatusBarShim(lifetime, productConfigurations.GetInternalMode(), jetPopupMenus, windowsMessageHookManager, mainWindowPopupWindowContext);
      shim.Attach(statusBarHwnd);

      // Data moves in both directions: indicators from the model into the shim, visibility from
      // the shim back to the model.
      statusbar.Indicators.FlowInto(lifetime, shim.IndicatorData);
      shim.IsVisible.FlowInto(lifetime, statusbar.IsVisible);
    }
  }
}
