/*
 * Popup window context for the dependency graph, which keeps the main window and message hook
 * manager it is given and uses them to center popups in the main window.
 */
using JetBrains.ActionManagement;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Application;
using JetBrains.UI.PopupWindowManager;
using JetBrains.WindowManagement;

namespace JetBrains.VsIntegration.DevEleven.Progression
{
  internal class DependencyGraphWindowContext : PopupWindowContext
  {
    private readonly IMainWindow myMainWindow;
    private readonly WindowsMessageHookManager myWindowsMessageHookManager;
    private readonly System.Windows.Point? myCoords;

    /// <summary>
    /// Lifetime and action manager go to the base class, and the other arguments are kept for
    /// building layouters.
    /// </summary>
    public DependencyGraphWindowContext(Lifetime lifetime, IMainWindow mainWindow, WindowsMessageHookManager windowsMessageHookManager, IActionManager actionManager, System.Windows.Point? coords)
      : base(lifetime, actionManager)
    {
      myMainWindow = mainWindow;
      myWindowsMessageHookManager = windowsMessageHookManager;
      myCoords = coords;
    }

    public override IPopupLayouter CreateLayouter(Lifetime lifetime)
    {
      // The layouter is bound to the intersection of this context's lifetime and the caller's, so
      // it ends as soon as either one does.
      return MainWindowLayouter.CreateCenteredMiddle(Lifetimes.CreateIntersection(myLifetime, lifetime), myMainWindow, myWindowsMessageHookManager);
    }
  }
}
