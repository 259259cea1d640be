/*
 * Builds popup layouters anchored to the main window's rectangle, or to the primary screen's
 * working area when no valid main window exists. CreateCenteredCorner docks the popup toward the
 * far corner of a shrunken inner rectangle. CreateCenteredMiddle centers the popup within the full
 * rectangle.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.ToolWindowManagement;
using JetBrains.Util;

namespace JetBrains.WindowManagement
{
  public static class MainWindowLayouter
  {
    [NotNull]
    public static IPopupLayouter CreateCenteredCorner(
      [NotNull] Lifetime lifetime,
      [CanBeNull] IMainWindow mainWindow, [NotNull] WindowsMessageHookManager windowsMessageHookManager)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (windowsMessageHookManager == null) throw new ArgumentNullException("windowsMessageHookManager");
      
      var mainWinRect = WindowAnchoringRect.AnchorToMainWindowSafe(lifetime, mainWindow, windowsMessageHookManager);
      var rect = new AnchoringRect(lifetime);
      // The derived rectangle follows the main window's rectangle for the whole lifetime.
      mainWinRect.Rectangle.FlowInto(
        lifetime,
        rect.Rectangle,
        r => r.Deflate(new Size(r.Width / 3, r.Height / 3)));
      // Far/Far anchoring docks the popup toward the bottom-right of the deflated rectangle.
      return new DockingLayouter(
        lifetime, rect,
        new Anchoring2D(Anchoring.Far, Anchoring.Far).ToArray());
    }

    [NotNull]
    public static IPopupLayouter CreateCenteredMiddle([NotNull] Lifetime lifetime, [CanBeNull] IMainWindow mainWindow, [NotNull] WindowsMessageHookManager windowsMessageHookManager)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (windowsMessageHookManager == null) throw new ArgumentNullException("windowsMessageHookManager");
      return new DockingLayouter(
        lifetime,
        WindowAnchoringRect.AnchorToMainWindowSafe(lifetime, mainWindow, windowsMessageHookManager),
        new Anchoring2D(Anchoring.Center, Anchoring.Center).ToArray());
    }
  }
}
