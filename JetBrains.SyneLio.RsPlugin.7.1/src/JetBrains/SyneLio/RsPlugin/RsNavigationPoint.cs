using JetBrains.Application;
using JetBrains.DocumentManagers.Transactions;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.ReSharper.Feature.Services.Navigation.NavigationExtensions;
using JetBrains.ReSharper.Psi.Tree;
using JetBrains.SyneLio.RsFacade;
using JetBrains.SyneLio.TestsSupport;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.SyneLio.RsPlugin
{
  internal class RsNavigationPoint : IRsNavigationPoint, ITestNavigationPoint
  {
    private readonly INavigationPoint myPoint;
    private readonly IShellLocks myShellLocks;
    private readonly MainWindowPopupWindowContext myContext;

    public RsNavigationPoint(INavigationPoint point, IShellLocks shellLocks, MainWindowPopupWindowContext context)
    {
      myPoint = point;
      myShellLocks = shellLocks;
      myContext = context;

      // We have to get navigation point presentation text on the main thread
      // because it's not always possible to get declaration locations outside the main thread
      myShellLocks.ExecuteWithReadLock(() => Text = point.GetPresentationText().Text);
    }

    /// <summary>
    /// Set once in the constructor and never changed, so it can be read later from any thread.
    /// </summary>
    public string Text { get; private set; }

    /// <summary>
    /// transferFocus passes into the navigation options; the "Navigation" rich text is the title
    /// those options carry.
    /// </summary>
    public void Navigate(bool transferFocus)
    {
      var options = NavigationOptions.FromWindowContext(myContext.Source,
        new RichText("Navigation"), transferFocus);

      myShellLocks.ReentrancyGuard.TryExecute(GetType().Name + ".Navigate",
        () => myShellLocks.ExecuteWithReadLock(() => myPoint.Navigate(options)));
    }
  }
}
