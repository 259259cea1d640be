/*
 * Shows the beta-expired dialog as a modal window when the base time-bomb component reports
 * expiry. The constructor only stores its dependencies. On the first report, ReportBetaExpired
 * builds icon and theming support and a popup-menu host, all bound to the component lifetime, and
 * keeps the host in a field. It then passes the host, the descriptor and the URI opener to the
 * dialog. The main window is used as the owner only while it is a valid window; otherwise the
 * dialog has no owner.
 */
using System.Runtime.InteropServices;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.License;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.Extension;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Application.License;
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
using JetBrains.UI.PopupMenu;
using JetBrains.UI.Resources;
using JetBrains.UI.Theming;
using JetBrains.Util.Lazy;

namespace JetBrains.UI.License
{
  [EnvironmentComponent(Sharing.Product)]
  public class UITimeBombComponent : TimeBombComponent
  {
    /// <summary>
    /// Lifetime that owns every object built in ReportBetaExpired, so those objects end when this
    /// component does.
    /// </summary>
    private readonly Lifetime myLifetime;
    /// <summary>
    /// Null when no main window provider is registered, because the constructor parameter is
    /// optional; ReportBetaExpired then shows nothing.
    /// </summary>
    [CanBeNull] protected readonly Lazy<IMainWindow> myMainWindow;
    private readonly OpensUri myOpensUri;
    private readonly IThreading myThreading;
    private readonly IViewable<Components.Theming.IThemeColorFiller> myFillers;
    [CanBeNull]
    private JetPopupMenus myJetPopupMenus;

    public UITimeBombComponent([NotNull] Lifetime lifetime, [Optional] Lazy<IMainWindow> mainWindow, [NotNull] IThreading invocator, [NotNull] IApplicationDescriptor applicationDescriptor, [NotNull] OpensUri opensUri, [NotNull]IThreading threading, IViewable<Components.Theming.IThemeColorFiller> fillers)
      : base(lifetime, invocator, applicationDescriptor)
    {
      myLifetime = lifetime;
      myMainWindow = mainWindow;
      myOpensUri = opensUri;
      myThreading = threading;
      myFillers = fillers;
    }
    /// <summary>
    /// Shows the beta-expired dialog only when a main window provider exists. The popup menu
    /// infrastructure and its icon and theming setup are built once, on first use, and reused for
    /// later calls.
    /// </summary>
    protected override void ReportBetaExpired()
    {
      if (myMainWindow!=null)
      {
        if (myJetPopupMenus==null)
        {
          var logger = Util.Logger.Interface;
          var invocator = new Invocator(myLifetime);
          // Icon ids are taken from the assembly that holds CommonThemedIcons, the same assembly
          // later passed to the dummy theming instance.
          CompiledIconIdOwner themeIdOwner = new CompiledIconIdOwner(myLifetime,
                                                                     new PartsCatalogueSet(myLifetime)
                                                                       {
                                                                         new AssemblyPartsCatalogue(
                                                                           typeof(CommonThemedIcons).Assembly,
                                                                            new FlyweightPartFactory()
                                                                           )
                                                                       }, invocator, logger);
          var iconMgr = new ThemedIconManager(
            myLifetime,
            invocator,
            ThemedIconManager.IconIdOwnersMap.Create(myLifetime, themeIdOwner),
            logger, null);
          // The main window is checked here because the lazy value may not be a valid window; null
          // gives a popup host with no owner window.
          myJetPopupMenus = new JetPopupMenus(
              myLifetime,
              new IsApplicationActiveStateDummy(myLifetime),
              null, null, myThreading, IWin32WindowEx.IsValidWindow(myMainWindow.Value) ? myMainWindow.Value : null,
              null, null,
              DummyThemingAggregator.CreateDummyThemingInstance(
                myLifetime, invocator, logger, new[] { typeof(CommonThemedIcons).Assembly }));
        }

        // The validity check is repeated on each call, because the window may have gone away since
        // the cached popup host was created.
        BetaExpiredControl.ShowModal(IWin32WindowEx.IsValidWindow(myMainWindow.Value) ? myMainWindow.Value : null, myApplicationDescriptor, myOpensUri, myJetPopupMenus);
      }
    }
  }
}
