using JetBrains.Application;
using JetBrains.ReSharper.Feature.Services.Navigation;
using JetBrains.SyneLio.RsFacade;
using JetBrains.SyneLio.TestsSupport;
using JetBrains.UI.PopupWindowManager;
using JetBrains.UI.RichText;
using JetBrains.Threading;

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
            // Reading the presentation text needs the read lock; Text then stays fixed even if the
            // underlying point changes.
            myShellLocks.ExecuteWithReadLock(() => Text = point.GetPresentationText().Text);
        }

        public string Text { get; private set; }

        public void Navigate(bool transferFocus)
        {
            // Uses an empty popup source built from the main window context; transferFocus decides
            // whether the editor takes focus.
            var options = NavigationOptions.FromWindowContext(PopupWindowContext.GetEmptySource(myContext), new RichText("Navigation"), transferFocus);
            myThreading.ReentrancyGuard.TryExecute("RsNavigationPoint.Navigate",
                () => myShellLocks.ExecuteWithReadLock(() => myPoint.Navigate(options)));
        }
    }
}
