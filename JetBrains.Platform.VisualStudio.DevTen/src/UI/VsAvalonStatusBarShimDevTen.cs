/*
 * Places the IDE's status-bar indicators into the main window's WPF status area.
 * VsStatusBarIndicatorsDevTen first tries AvalonStatusBarShim's status bar subclassing. If that
 * fails, it looks for a status dock panel under the main window handle and inserts a host panel of
 * indicator views next to its resize grip. When neither works, it hides the status bar and retries
 * every 16 seconds until one attempt succeeds.
 */
using System;
using System.Linq;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.StatusBar;
using JetBrains.Util;

namespace JetBrains.VsIntegration.DevTen.UI
{
  /// <summary> Fun with StatusBar in Dev Ten JetBrains.UI.Avalon.DrawingSite.AvalonApplicationModel.IStatusBar. </summary>
  public static class VsAvalonStatusBarShimDevTen
  {
    /// <summary> Trod with VS Dev Ten Beta 2 statusDockPanel </summary>
    public static bool TrySubclassDevTenBeta2StatusDockPanelInWindow(
      Lifetime lifetime, IntPtr hwnd, IListEvents<JetStatusBarIndicator> indicators,
      MainWindowPopupWindowContext mainWindowPopupWindowContext,
      JetPopupMenus jetPopupMenus, WindowsMessageHookManager windowsMessageHookManager,
      IStatusBarColorsManager thememan)
    {
      // Returns false without touching anything when no such panel is found under the window
      // handle.
      var statusDockPanel = AvalonStatusBarShim.TryFindDevTenBeta2StatusDockPanelInHwnd(hwnd);
      if (statusDockPanel == null)
        return false;

      SubclassDevTenBeta2StatusDockPanel(
        lifetime, statusDockPanel, indicators, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan);
      return true;
    }

    public static void SubclassDevTenBeta2StatusDockPanel(
      Lifetime lifetime, Panel dockStatus,
      IListEvents<JetStatusBarIndicator> indicators,
      MainWindowPopupWindowContext mainWindowPopupWindowContext,
      JetPopupMenus jetPopupMenus,
      WindowsMessageHookManager windowsMessageHookManager,
      IStatusBarColorsManager thememan)
    {
      // Builds indicator views from the indicators list and wraps them in one host panel, which is
      // then inserted into the dock panel.
      var indicatorViewsCollectionLive = AvalonStatusBarShim.CreateIndicatorViewsCollectionLive(
        lifetime, indicators, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan);

      AddItemsHostToStatusDockPanel(
        lifetime, dockStatus, AvalonStatusBarShim.CreateIndicatorsHostPanel(indicatorViewsCollectionLive));
    }

    private static void AddItemsHostToStatusDockPanel(
      [NotNull] Lifetime lifetime, [NotNull] Panel statusdock,
      [NotNull] ItemsControl panelToHostOnStatusBar)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (statusdock == null) throw new ArgumentNullException("statusdock");
      if (panelToHostOnStatusBar == null) throw new ArgumentNullException("panelToHostOnStatusBar");

      // lookup grip
      // insert before grip
      var indexGrip = statusdock.Children.OfType<object>()
        .Select((item, index) => new {item, index})
        .Where(tuple => tuple.item is ResizeGrip)
        .Select(tuple => tuple.index)
        .Concat(-1)
        .First();

      statusdock.Children.Insert(lifetime, indexGrip + 1, panelToHostOnStatusBar.Dock(Dock.Right));
    }
  }

  public class VsStatusBarIndicatorsDevTen
  {
    /// <summary>
    /// Tries at once. On failure, it defines a retry lifetime nested in the given one and tries
    /// again every 16 seconds, ending that retry lifetime on the first success. The outer lifetime,
    /// not the retry one, goes to TrySubclass, so inserted content stays after the retries stop.
    /// </summary>
    public VsStatusBarIndicatorsDevTen(
      Lifetime lifetime,
      IStatusBar statusBar, IMainWindow mainwin,
      IThreading threading,
      MainWindowPopupWindowContext mainWindowPopupWindowContext,
      JetPopupMenus jetPopupMenus,
      WindowsMessageHookManager windowsMessageHookManager,
      IStatusBarColorsManager thememan)
    {
      if (TrySubclass(lifetime, statusBar, mainwin, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan))
        return;

      // defer attempt
      Lifetimes.Define(lifetime, "TrySubclassDevTenStatusBar", (defRetries, lifeRetries) =>
        threading.QueueRecurring(
          lifeRetries, "TrySubclassDevTenStatusBar", TimeSpan.FromSeconds(16),
          () =>
          {
            if (TrySubclass(lifetime, statusBar, mainwin, mainWindowPopupWindowContext, jetPopupMenus, windowsMessageHookManager, thememan))
              defRetries.Terminate();
          }
          ), null);
    }

    /// <summary>
    /// Runs the two strategies in order, each inside Logger.Catch, so an exception counts as
    /// failure and the next strategy or the retry takes over. It shows the status bar on success
    /// and hides it otherwise. The result tells the caller whether to keep retrying.
    /// </summary>
    private static bool TrySubclass(
      Lifetime lifetime, IStatusBar statusBar, IMainWindow mainwin,
      MainWindowPopupWindowContext mainWindowPopupWindowContext,
      JetPopupMenus jetPopupMenus, WindowsMessageHookManager windowsMessageHookManager, IStatusBarColorsManager thememan)
    {
      var isDone = false;
      Logger.Catch(
        "Invading the Avalon Status Bar FAIL.",
        () =>
        {
          if (AvalonStatusBarShim.TrySubclassAvalonStatusBarInWindow(
            lifetime, mainwin.Handle, statusBar.Indicators, mainWindowPopupWindowContext,
            jetPopupMenus, windowsMessageHookManager, thememan))
          {
            isDone = true;
            statusBar.IsVisible.Value = true;
          }
        }
        );

      if (!isDone)
      {
        // also try DevTen Beta 2 DockedPanel style 
        Logger.Catch(
          "Invading the Avalon Window Status Line FAIL.",
          () =>
          {
            if (VsAvalonStatusBarShimDevTen.TrySubclassDevTenBeta2StatusDockPanelInWindow(
                  lifetime, mainwin.Handle, statusBar.Indicators, mainWindowPopupWindowContext, jetPopupMenus,
                windowsMessageHookManager, thememan))
            {
              isDone = true;
              statusBar.IsVisible.Value = true;
            }
          }
          );
      }

      if (!isDone) statusBar.IsVisible.Value = false;
      return isDone;
    }
  }
}
