/*
 * Wraps one navigation point for the SyneLio side. It takes its display text and image once under
 * a read lock and navigates later under the same kind of guard and lock that RsFacade uses.
 */
using System.Drawing;
using JetBrains.Application;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.SyneLio.RsFacade;
using JetBrains.SyneLio.TestsSupport;
using JetBrains.Threading;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;

namespace JetBrains.SyneLio.RsPlugin
{
  internal class RsNavigationPoint : IRsNavigationPoint, ITestNavigationPoint
  {
    private readonly INavigationPoint myPoint;
    private readonly IThreading myThreading;
    private readonly IShellLocks myShellLocks;
    private readonly MainWindowPopupWindowContext myContext;

    public RsNavigationPoint(INavigationPoint point, IThreading threading, IShellLocks shellLocks, MainWindowPopupWindowContext context)
    {
      myPoint = point;
      myThreading = threading;
      myShellLocks = shellLocks;
      myContext = context;

      // Text and Image are read once here, so later changes to the point are not reflected in
      // them.
      myShellLocks.ExecuteWithReadLock(() =>
      {
        Text = point.GetPresentationText().Text;
        Image = point.GetPresentationImage();
      });
    }

    public string Text { get; private set; }

    public Image Image { get; private set; }

    public void Navigate(bool transferFocus)
    {
      // The options come from an empty popup source on the main window context, and transferFocus
      // decides whether focus moves to the target.
      NavigationOptions options = NavigationOptions.FromWindowContext(PopupWindowContext.GetEmptySource(myContext), new RichText("Navigation"), transferFocus);
      myThreading.ReentrancyGuard.TryExecute("RsNavigationPoint.Navigate", () =>
        myShellLocks.ExecuteWithReadLock(() => myPoint.Navigate(options)));
    }
  }
}
