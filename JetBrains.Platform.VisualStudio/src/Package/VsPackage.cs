/*
 * Hosts a product inside Visual Studio as a COM-visible package, building its host environment
 * once the shell supplies a site. The constructor attaches exception reporting, loads the
 * application descriptor named by the derived class, and subscribes to the Site property. For each
 * non-null site it creates or fetches the host, publishes extra service types, registers the
 * product and mirrors command handlers, all tied to that site's lifetime. Because
 * ApplicationDescriptor and myHost are filled in asynchronously, the shell callbacks below
 * (property pages, About box data, tool windows) check for them or fall back when they are
 * missing.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Runtime.InteropServices;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.Parts;
using JetBrains.DataFlow;
using JetBrains.DataFlow.StandardPreconditions;
using JetBrains.Interop.WinApi;
using JetBrains.Interop.WinApi.Declarations;
using JetBrains.Threading;
using JetBrains.UI.ExceptionReport;
using JetBrains.UI.ToolWindowManagement;
using JetBrains.Interop.WinApi.Declarations.Structures;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Customization;
using JetBrains.VsIntegration.Extension;
using JetBrains.VsIntegration.Interop.Declarations;
using JetBrains.VsIntegration.Interop.Declarations.VsShell;
using JetBrains.VsIntegration.ToolWindowManagement;
using JetBrains.VsIntegration.WindowManagement.Install;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.VsIntegration.Package
{
  [ComVisible(true)]
  public abstract class VsPackage : VsPackageSdkStub, IVsToolWindowFactory, IVsInstalledProduct
  {
    /// <summary>
    /// Set as a side effect of Init_ApplicationDescriptor; stays null if the descriptor failed to
    /// load, and the later exception reporter setup reads it.
    /// </summary>
    [NotNull] public IVsApplicationDescriptor ApplicationDescriptor;

    /// <summary>
    /// Holds Site only while the shell is not zombied and the DTE service is available, otherwise
    /// null; only code holding myReadonlyToken can write it, and EnsureThisThread restricts it to
    /// the thread given by that call.
    /// </summary>
    public readonly IProperty<IServiceProvider> SiteNonZombied;

    /// <summary>
    /// Set via the property from the constructor of your VsPackage's derived class in order to
    /// feed the product splash screen image to the shell inside IVsInstalledProduct.IdBmpSplash.
    /// </summary>
    private uint myIdBmpSplash;

    /// <summary>
    /// Set via the property from the constructor of your VsPackage's derived class in order to
    /// feed the Help\About logo image to the shell inside IVsInstalledProduct.IdIcoLogoForAboutbox.
    /// </summary>
    private uint myIdIcoLogoForAboutbox;

    /// <summary>
    /// Assigned inside the site callback in the constructor, so it stays null until the shell sites
    /// the package.
    /// </summary>
    private JetVisualStudioHost myHost;

    /// <summary>
    /// When true, every change of SiteNonZombied is written to the log.
    /// </summary>
    internal static readonly bool OptionTrace = JetBrains.Application.Defines.IsModeAssert;

    /// <summary>
    /// Static, so one token guards SiteNonZombied and the guarded site flow for every package
    /// instance.
    /// </summary>
    private static readonly ReadonlyToken myReadonlyToken = new ReadonlyToken("VsPackage Ownership Lock");

    /// <param name="sAppDescriptorAssemblyQualifiedName">
    /// The assembly-qual. type name of the derived <see cref="VsPackageSdkStub"/>'s application
    /// descriptor. For instance: "JetBrains.IDE.ReSharperApplicationDescriptor, JetBrains.ReSharper.Platform.VisualStudio"
    /// </param>
    /// <param name="services">
    /// Additional types to publish as VS package services. Use for value object.
    /// </param>
    protected VsPackage(string sAppDescriptorAssemblyQualifiedName, Type[] services = null)
    {
      // Made readonly with the shared token so outside code can observe the property but not set
      // it.
      SiteNonZombied = new Property<IServiceProvider>("SiteNonZombied").EnsureThisThread().EnsureReadonly(myReadonlyToken);
      Disposables.Add(SiteNonZombied); if (OptionTrace) SiteNonZombied.LogChanges(Disposables, this);
      // we need exception reports to work even before we successfully presented the product
      Logger.Catch(() => Init_ExceptionReporter_NoAppDescriptor());
      // Stays null if the descriptor fails to load, which later keeps host creation from running
      // at all.
      IVsApplicationDescriptor product = null;
      // Each step is wrapped in Logger.Catch so a failure is logged and the remaining steps still
      // run.
      Logger.Catch(() => product = Init_ApplicationDescriptor(sAppDescriptorAssemblyQualifiedName));
      // Must follow descriptor loading because it reads the ApplicationDescriptor field that step
      // sets.
      Logger.Catch(() => Init_ExceptionReporter_WithAppDescriptor());
      Logger.Catch(() => Init_SizeNonZombied());
      Property<IServiceProvider> SiteGuarded = null;
      // Site values reach the host setup through this guarded copy rather than through Site
      // directly.
      Logger.Catch(() => SiteGuarded = Init_Site_Guarded(Disposables));
      // Without both a descriptor and a guarded site the package stays inert and the shell
      // callbacks below report not loaded or unexpected.
      if (product != null && SiteGuarded != null)
        SiteGuarded.ForEachValue_NotNull(Disposables, (lifeHaveSite, site) =>
        {
          // Not wrapped in Logger.Catch, so if host creation throws, none of the three steps below
          // run for this site.
          myHost = Init_CreateHostAndEnvironment(lifeHaveSite, site);
          // The services, the product registration and the handler subscriptions below all end
          // when lifeHaveSite ends.
          Logger.Catch(() => Init_ProfferPackageServices(lifeHaveSite, myHost, services));
          Logger.Catch(() => Init_AdvertiseProductToEnvironment(lifeHaveSite, myHost, product));
          Logger.Catch(() => Init_VsPackageCommandTargetHandlers(lifeHaveSite, myHost));
        });
    }

    public uint IdBmpSplash
    {
      get { return myIdBmpSplash; }
      protected set { myIdBmpSplash = value; }
    }

    public uint IdIcoLogoForAboutbox
    {
      get { return myIdIcoLogoForAboutbox; }
      protected set { myIdIcoLogoForAboutbox = value; }
    }

    /// <summary>
    /// Builds a WPF page under a child lifetime of lifetimePparent, hosts it in an HwndSource
    /// window and fills the native property sheet page with that window and a release callback.
    /// </summary>
    private static unsafe void GetPropertyPage_CreateAvalonPage(Lifetime lifetimeParent, VSPROPSHEETPAGE* pPage, Func<Lifetime, System.Windows.Media.Visual> FCreateContent)
    {
      Lifetimes.Define(lifetimeParent, null, (definition, lifetimePage) =>
      {
        // The content factory gets the page lifetime, so anything it subscribes to ends when the
        // shell releases the page.
        var page = FCreateContent(lifetimePage);
        var pp = new System.Windows.Interop.HwndSourceParameters("Jet Property Page Content")
        {
          UsesPerPixelOpacity = false,
          WindowClassStyle = 0x0001 | 0x0002 | 0x0008, // CS_VREDRAW | CS_HREDRAW | CS_DBLCLKS
          WindowStyle = unchecked((int) 0xD6000000), // WS_POPUP | WS_CHILD | WS_VISIBLE | WS_CLIPSIBLINGS | WS_CLIPCHILDREN
          ExtendedWindowStyle = 0x00010000, // WS_EX_CONTROLPARENT
          AdjustSizingForNonClientArea = true,
        };
        // Only an initial size; AdjustSizingForNonClientArea and the shell's later layout decide
        // the final bounds.
        pp.SetSize(256, 256);
        var hwndSource = new System.Windows.Interop.HwndSource(pp)
        {
          RootVisual = page,
        };
        // Without a handle there is nothing to give the shell as hwndDlg, so the page is abandoned
        // by throwing.
        if (hwndSource.Handle == IntPtr.Zero)
          throw new InvalidOperationException("The HWND Source has failed to create the window handle.");
        // The release notification terminates the page lifetime, which tears down the content
        // built by FCreateContent.
        Functions.LPFNPSPCALLBACK d = (hwnd, msg, ppsp) =>
        {
          if (msg == 1u) // PSPCB_RELEASE
            definition.Terminate();
          // Returns a nonzero value for every message.
          return (uint) true.ToInt();
        };
        // Ties the delegate to the page lifetime, because a function pointer from
        // Marshal.GetFunctionPointerForDelegate does not by itself keep the delegate from being
        // collected.
        lifetimePage.AddRef(d);
        var pfnDlgProc = Marshal.GetFunctionPointerForDelegate(d);
        pPage->dwSize = (uint) Marshal.SizeOf(typeof(VSPROPSHEETPAGE));
        pPage->dwFlags = 0x80; // PSP_USECALLBACK
        // The already-created WPF window stands in for a dialog template, which is why the
        // template fields are zeroed.
        pPage->hwndDlg = hwndSource.Handle;
        pPage->HINSTANCE = IntPtr.Zero;
        pPage->dwTemplateSize = 0;
        pPage->pTemplate = IntPtr.Zero;
        pPage->pfnDlgProc = IntPtr.Zero;
        pPage->lParam = IntPtr.Zero;
        pPage->pcRefParent = IntPtr.Zero;
        pPage->dwReserved = 0;
        pPage->wTemplateId = 0;
        // The callback pointer is stored here; pfnDlgProc stays zero.
        pPage->pfnCallback = pfnDlgProc;
      });
    }

    private static void Init_AdvertiseProductToEnvironment(Lifetime lifetime, JetVisualStudioHost host, IApplicationDescriptor product)
    {
      host.Environment.Products.Add(lifetime, product);
    }

    [NotNull]
    private static JetVisualStudioHost Init_CreateHostAndEnvironment([NotNull] Lifetime lifetime, [NotNull] IServiceProvider site)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (site == null) throw new ArgumentNullException("site");
      // Both arguments are checked first so a null never reaches the shared host lookup.
      return JetVisualStudioHost.GetOrCreateHost(site);
    }

    private static void Init_ExceptionReporter_NoAppDescriptor()
    {
      ShellLessExceptionReporting.CreateNoAppDescriptor().AttachToLogger();
    }

    private static void Init_ProfferPackageServices([NotNull] Lifetime lifetime, [NotNull] JetVisualStudioHost host, [CanBeNull] Type[] services)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (host == null) throw new ArgumentNullException("host");
      // No extra service types means nothing is added to the catalogue set.
      if (services == null) return;
      host.Environment.EnvironmentPartCatalogSet.Add(lifetime, new TypesPartsCatalogue(services));
    }

    [CanBeNull]
    private string GetDataFromToolWindowRegistry(Guid toolWindowGuid, string valueName)
    {
      // Needs Site to hold a value; the key is built under the shell's local registry root.
      var rootKey = Site.Value.ILocalRegistry2().GetLocalRegistryRoot();
      var base_kve = VsToolWindowInstaller.GetToolWindowRegistryKey(rootKey, toolWindowGuid);
      using (var registryKey = Microsoft.Win32.Registry.LocalMachine.OpenSubKey(base_kve))
      {
        // Returns null when the key is missing or the value is absent or not a string.
        return registryKey?.GetValue(valueName) as string;
      }
    }

    /// <summary>
    /// Loads the descriptor type by name, instantiates it with its parameterless constructor and
    /// checks it implements both descriptor interfaces; every failure becomes an
    /// InvalidOperationException naming the type.
    /// </summary>
    private IVsApplicationDescriptor Init_ApplicationDescriptor([NotNull] string sAppDescriptorAssemblyQualifiedName)
    {
      if (sAppDescriptorAssemblyQualifiedName == null) throw new ArgumentNullException("sAppDescriptorAssemblyQualifiedName");
      Type tAppDescriptor;
      try
      {
        // Passing true makes a missing type throw, which the catch below wraps with the requested
        // name.
        tAppDescriptor = Type.GetType(sAppDescriptorAssemblyQualifiedName, true);
        if (tAppDescriptor == null) throw new NullReferenceException("Type::GetType yielded Null.");
      }
      catch (Exception x)
      {
        throw new InvalidOperationException(
          string.Format("Could not load the application descriptor from assembly-qualified type name {0}.", sAppDescriptorAssemblyQualifiedName.QuoteIfNeeded()), x);
      }
      object oApp;
      try
      {
        oApp = Activator.CreateInstance(tAppDescriptor);
      }
      catch (Exception x)
      {
        throw new InvalidOperationException(
          string.Format("Could not factor the application descriptor instance of type {0}.", tAppDescriptor.Name.QuoteIfNeeded()), x);
      }
      var appDescriptor = oApp as IApplicationDescriptor;
      if (appDescriptor == null)
        throw new InvalidOperationException(
          string.Format("The application descriptor instance of type {0} does not implement the application descriptor interface.", tAppDescriptor.Name.QuoteIfNeeded()));
      var vsAppDescriptor = appDescriptor as IVsApplicationDescriptor;
      if (vsAppDescriptor == null)
        throw new InvalidOperationException("The application descriptor created from the running assembly is not a Visual Studio capable application descriptor.");
      // Also stores the result in the field that later setup steps and shell callbacks read.
      return ApplicationDescriptor = vsAppDescriptor;
    }

    private void Init_ExceptionReporter_WithAppDescriptor()
    {
      // When exceptions are not shown to the user, a dead-end reporter is attached instead.
      if (!ExceptionReporting.IsShowingExceptionsToUser)
      {
        ShellLessExceptionReporting.CreateDeadEnd(Disposables, ApplicationDescriptor).AttachToLogger();
        return;
      }
      // If the descriptor cannot back a reporter, nothing new is attached and the one from
      // Init_ExceptionReporter_NoAppDescriptor remains.
      if (!ShellLessExceptionReporting.CanCreateWithAppDescriptor(ApplicationDescriptor))
        return;

      ShellLessExceptionReporting.CreateWithAppDescriptor(Disposables, ApplicationDescriptor).AttachToLogger();
    }

    [NotNull]
    private Property<IServiceProvider> Init_Site_Guarded([NotNull] Lifetime lifetime)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      var siteGuarded = new Property<IServiceProvider>(lifetime, "Site(Guarded)");
      // Forwards Site values into siteGuarded through the current ReentrancyGuard, using the
      // shared token.
      Site.FlowIntoGuarded_NoReplay(lifetime, siteGuarded, ReentrancyGuard.Current, myReadonlyToken);
      return siteGuarded;
    }

    private void Init_SizeNonZombied()
    {
      // Runs per non-null site; lsp ends when that site value goes away.
      Site.ForEachValue_NotNull(Disposables, (lsp, sp) =>
      {
        // Publishes sp only if the shell is not zombied and the DTE service can be obtained;
        // either failing publishes null.
        Action FSync =
          () => SiteNonZombied.SetValue(!(sp.IVsShell().GetProperty<bool>(VSSPROPID.VSSPROPID_Zombie) || sp.TryGetService<SDTE, EnvDTE.DTE>() == null) ? sp : null, myReadonlyToken);
        // Syncs immediately and resets SiteNonZombied to null when the site lifetime ends.
        lsp.AddBracket(FSync, () => SiteNonZombied.SetValue(null, myReadonlyToken));
        // Only changes of the zombie property trigger a resync; other shell properties are
        // ignored.
        sp.IVsShell().AdviseShellPropertyChanges(lsp, (vsspropid, o) => { if (vsspropid == VSSPROPID.VSSPROPID_Zombie) FSync(); });
      });
    }

    private void Init_VsPackageCommandTargetHandlers([NotNull] Lifetime lifetime, [NotNull] IJetHost host)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (host == null) throw new ArgumentNullException("host");
      var handlers = host.Environment.Container.GetComponent<VsPackageCommandTargetHandlers>();
      // Mirrors the component's handler collections into the package's own lists, adding and
      // removing in step until the lifetime ends.
      handlers.ExecHandlers.AddRemove.Advise_Add(lifetime, args => myExecHandlers.Add(args.Value));
      handlers.ExecHandlers.AddRemove.Advise_Remove(lifetime, args => myExecHandlers.Remove(args.Value));
      handlers.QueryStatusHandlers.AddRemove.Advise_Add(lifetime, args => myQueryStatusHandlers.Add(args.Value));
      handlers.QueryStatusHandlers.AddRemove.Advise_Remove(lifetime, args => myQueryStatusHandlers.Remove(args.Value));
    }

    /// <summary>
    /// The page identifier the shell passes to GetPropertyPage for the General options page.
    /// </summary>
    public static readonly Guid GeneralOptionPageGuid = new Guid(0x88fe5de9, 0x8c15, 0x44df, 0x8b, 0x49, 0x66, 0x6c, 0xde, 0x58, 0x30, 0x12);

    public static readonly string GeneralOptionPageName = "General";

    protected override unsafe HResults GetPropertyPage(ref Guid guid, VSPROPSHEETPAGE* pPage)
    {
      var product = ApplicationDescriptor;
      var host = myHost;
      // Pages cannot be built before the descriptor is loaded and the shell has sited the package.
      if (product == null || host == null) return HResults.E_UNEXPECTED;
      try
      {
        if (guid == GeneralOptionPageGuid)
        {
          // Disposables is the parent lifetime, so a page lives no longer than the package.
          GetPropertyPage_CreateAvalonPage(Disposables, pPage,
            lifetime => VsPackageGeneralOptionsPage.CreateView(lifetime, product, host));
          return HResults.S_OK;
        }
        // Any other page identifier is not provided by this package.
        return HResults.E_INVALIDARG;
      }
      catch (Exception x)
      {
        Logger.LogException(x);
        // A zero dwSize marks the structure as unusable after a failure.
        pPage->dwSize = 0; // tell the caller that we failed to create the page.
        return HResults.E_FAIL;
      }
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    int IVsInstalledProduct.IdBmpSplash(out uint idBmp)
    {
      idBmp = IdBmpSplash;
      // A zero resource id means none was set by the derived class, so the shell is told the
      // splash image is not implemented.
      return IdBmpSplash == 0 ? VSConstants.E_NOTIMPL : VSConstants.S_OK;
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    int IVsInstalledProduct.IdIcoLogoForAboutbox(out uint idIco)
    {
      idIco = IdIcoLogoForAboutbox;
      // Same rule as the splash image: zero yields E_NOTIMPL.
      return IdIcoLogoForAboutbox == 0 ? VSConstants.E_NOTIMPL : VSConstants.S_OK;
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    int IVsInstalledProduct.OfficialName(out string pbstrName)
    {
      // Combines the company name and the descriptor's full product name with a single space.
      pbstrName = string.Format("{0} {1}", CompanyInfo.Name, ApplicationDescriptor.ProductFullName);
      return VSConstants.S_OK;
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    int IVsInstalledProduct.ProductDetails(out string pbstrProductDetails)
    {
      var details = new StringBuilder();
      details.Append(CompanyInfo.Name).Append(' ').Append(ApplicationDescriptor.ProductFullName);
      details.Append(" package for Microsoft Visual Studio.");
      details.Append(" For more information about ").Append(ApplicationDescriptor.ProductName);
      details.Append(", visit ").Append(ApplicationDescriptor.ProductURL).Append('.');
      var akaBirthYearUtc = ApplicationDescriptor.ProductBirthDate.Year;
      var thisYear = DateTime.Today.Year;
      details.Append(" Copyright © ").Append(akaBirthYearUtc);
      if (thisYear != akaBirthYearUtc) details.Append('–').Append(thisYear);
      details.Append(' ').Append(CompanyInfo.NameWithInc).Append('.');
      pbstrProductDetails = details.ToString();
      return VSConstants.S_OK;
    }

    [SuppressMessage("ReSharper", "InconsistentNaming")]
    int IVsInstalledProduct.ProductID(out string pbstrPID)
    {
      // Before the descriptor loads, the shell still gets S_OK with a placeholder text.
      if (ApplicationDescriptor == null)
      {
        pbstrPID = "[Not Loaded]";
        return VSConstants.S_OK;
      }
      string text = null;
      // Walks host, running products, the composed container for this product and its
      // configurations; a null at any step leaves text null.
      myHost.WithNotNull(host => host.Environment.Container.TryGetComponent<RunningProducts>().WithNotNull(products =>
        products.ProductContainersComposed.TryGetValue(ApplicationDescriptor)                          // get the product
          .WithNotNull(prodcontainer => prodcontainer.TryGetComponent<ProductConfigurations>()          // get configurations component
            .WithNotNull(prodconfig => text = ApplicationDescriptor.GetVersionStringForAboutBox(false, prodconfig.Configurations))))); // take the "advertistement-string"
      // Falls back to the version string built without configurations, marked as not loaded.
      pbstrPID = text ?? ApplicationDescriptor.GetVersionStringForAboutBox(false, null) + " [Not Loaded]";
      return VSConstants.S_OK;
    }

    #region IVsToolWindowFactory Members

    public int CreateToolWindow(ref Guid rguidPersistenceSlot, uint dwToolWindowId)
    {
      // When the UI shell service is unavailable no window is created, yet S_OK is still returned.
      var shell = (IVsUIShell) GetService(typeof(SVsUIShell));
      if (shell != null)
      {
        Logger.LogMessage("IVsToolWindowFactory.CreateToolWindow, {0}", rguidPersistenceSlot);
        // Caption, neutral id and product name come from the tool window's registry key; a missing
        // caption becomes "<Tool Window>".
        var toolTitle = GetDataFromToolWindowRegistry(rguidPersistenceSlot, "DefaultCaption") ?? "<Tool Window>";

        var productNeutralComponentId = GetDataFromToolWindowRegistry(rguidPersistenceSlot, "ToolWindowProductNeutralId");
        var productName = GetDataFromToolWindowRegistry(rguidPersistenceSlot, "ProductName");
        ToolWindowId id;
        // Both the product name and the neutral id are needed; either missing switches to the
        // fallback id.
        if (string.IsNullOrEmpty(productNeutralComponentId) || string.IsNullOrEmpty(productName))
        {
          Logger.LogMessage("IVsToolWindowFactory.CreateToolWindow: can't get id for tool window, {0}", rguidPersistenceSlot);
          // The fallback uses the persistence slot GUID in braced form as the component id under
          // "UnknownProduct".
          id = new ToolWindowId("UnknownProduct", rguidPersistenceSlot.ToString("B"));
        }
        else
          id = new ToolWindowId(productName, productNeutralComponentId);

        VsToolWindowFrame.CreateToolWindow(shell, id, rguidPersistenceSlot, toolTitle);
      }
      return VSConstants.S_OK;
    }

    #endregion
  }
}
