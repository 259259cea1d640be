/*
 * Each extension method on the OLE IServiceProvider looks up one Visual Studio service and returns
 * it as a typed interface, and three of them wrap the result in a shim type. JetVisualStudioHost
 * builds one host per process. Its constructor records the shell's release version and sets up a
 * component container linked to a container over the service provider. It then injects the command
 * line and main window objects, composes the container, and builds a JetEnvironment whose
 * configuration name comes from the IDE version. Interface-wrapper discovery runs last because it
 * needs the environment's part catalog. GetOrCreateHost caches the first host and returns it on
 * every later call.
 */
using System;

using JetBrains.Util;
using JetBrains.DataFlow;
using JetBrains.Application.Env;
using JetBrains.Annotations;
using JetBrains.Application.Components;

using EnvDTE;

using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.VSHelp;
using Microsoft.VisualStudio.VSHelp80;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.VsIntegration.Application
{
  /// <summary>
  /// Each method passes the service identifier as the first type argument and the interface to
  /// return as the second. The identifier and the interface can differ in version, as with
  /// SVsShellDebugger, which serves both IVsDebugger and IVsDebugger2.
  /// </summary>
  internal static class IVsServiceProviderEx
  {
    [NotNull]
    internal static DTE Dte([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SDTE, DTE>();
    }

    [NotNull]
    internal static Help2 Help2([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsHelp, Help2>();
    }

    [NotNull]
    internal static ILocalRegistry2 ILocalRegistry2([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SLocalRegistry, ILocalRegistry2>();
    }

    [NotNull]
    internal static IOleCommandTarget IOleCommandTarget([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SUIHostCommandDispatcher, IOleCommandTarget>();
    }

    [NotNull]
    internal static IOleComponentManager IOleComponentManager([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SOleComponentManager, IOleComponentManager>();
    }
    
    [NotNull]
    internal static IProfferService IProfferService([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SProfferService, IProfferService>();
    }
    
    [NotNull]
    internal static IUIHostLocale IUIHostLocale([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SUIHostLocale, IUIHostLocale>();
    }
    
    [NotNull]
    internal static IVsAppCommandLine IVsAppCommandLine([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsAppCommandLine, IVsAppCommandLine>();
    }
    
    [NotNull]
    internal static IVsClassView IVsClassView([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsClassView, IVsClassView>();
    }
    
    [NotNull]
    internal static IVsCmdNameMapping IVsCmdNameMapping([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsCmdNameMapping, IVsCmdNameMapping>();
    }
    
    [NotNull]
    internal static IVsCodeDefView IVsCodeDefView([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsCodeDefView, IVsCodeDefView>();
    }
    
    [NotNull]
    internal static IVsDebugger IVsDebugger([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsShellDebugger, IVsDebugger>();
    }
    
    [NotNull]
    internal static IVsDebugger2 IVsDebugger2([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsShellDebugger, IVsDebugger2>();
    }
    
    [NotNull]
    internal static IVsExternalFilesManager IVsExternalFilesManager([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsExternalFilesManager, IVsExternalFilesManager>();
    }
    
    [NotNull]
    internal static IVsFileChangeEx IVsFileChangeEx([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsFileChangeEx, IVsFileChangeEx>();
    }

    [NotNull]
    internal static IVsFontAndColorCacheManager IVsFontAndColorCacheManager([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsFontAndColorCacheManager, IVsFontAndColorCacheManager>();
    }

    [NotNull]
    internal static IVsFontAndColorStorage IVsFontAndColorStorage([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsFontAndColorStorage, IVsFontAndColorStorage>();
    }

    [NotNull]
    internal static IVsLaunchPad IVsLaunchPad([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsLaunchPad, IVsLaunchPad>();
    }

    [NotNull]
    internal static IVsLinkedUndoTransactionManager IVsLinkedUndoTransactionManager([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsLinkedUndoTransactionManager, IVsLinkedUndoTransactionManager>();
    }
    
    /// <summary>
    /// The name IVsMonitorSelection on its own resolves to the interop interface from
    /// Microsoft.VisualStudio.Shell.Interop. The shim is therefore fully qualified, and it is built
    /// around the raw service fetched here.
    /// </summary>
    [NotNull]
    internal static JetBrains.VsIntegration.Interop.Shim.Shell.IVsMonitorSelection IVsMonitorSelection([NotNull] this IServiceProvider sp)
    {
      return new JetBrains.VsIntegration.Interop.Shim.Shell.IVsMonitorSelection(sp.GetService<SVsShellMonitorSelection, IVsMonitorSelection>());
    }
    
    [NotNull]
    internal static IVsObjBrowser IVsObjBrowser([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsObjBrowser, IVsObjBrowser>();
    }
    
    [NotNull]
    internal static IVsObjectManager2 IVsObjectManager2([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsObjectManager, IVsObjectManager2>();
    }

    [NotNull]
    internal static IVsOutputWindow IVsOutputWindow([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsOutputWindow, IVsOutputWindow>();
    }
    
    /// <summary>
    /// The service identifier comes from EnvDTE, while the result is cast to the third version of
    /// the proffer-commands interface, not the one the method name suggests.
    /// </summary>
    [NotNull]
    internal static IVsProfferCommands3 IVsProfferCommands([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<EnvDTE.IVsProfferCommands, IVsProfferCommands3>();
    }
    
    [NotNull]
    internal static IVsQueryEditQuerySave2 IVsQueryEditQuerySave2([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsQueryEditQuerySave, IVsQueryEditQuerySave2>();
    }

    [NotNull]
    internal static IVsRegisterEditors IVsRegisterEditors([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsRegisterEditors, IVsRegisterEditors>();
    }
    
    [NotNull]
    internal static IVsRegisterPriorityCommandTarget IVsRegisterPriorityCommandTarget([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsRegisterPriorityCommandTarget, IVsRegisterPriorityCommandTarget>();
    }

    /// <summary>
    /// This returns a new shim around the raw running document table each time it is called, the
    /// same way IVsMonitorSelection does.
    /// </summary>
    [NotNull]
    internal static JetBrains.VsIntegration.Interop.Shim.Shell.IVsRunningDocumentTable IVsRunningDocumentTable([NotNull] this IServiceProvider sp)
    {
      return new JetBrains.VsIntegration.Interop.Shim.Shell.IVsRunningDocumentTable(sp.GetService<SVsRunningDocumentTable, IVsRunningDocumentTable>());
    }
    
    [NotNull]
    internal static JetBrains.VsIntegration.Interop.Shim.Shell.IVsShell IVsShell([NotNull] this IServiceProvider sp)
    {
      return new JetBrains.VsIntegration.Interop.Shim.Shell.IVsShell(sp.GetService<SVsShell, IVsShell>());
    }

    [NotNull]
    internal static IVsSolution IVsSolution([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsSolution, IVsSolution>();
    }

    /// <summary>
    /// The method name has no version number, but it returns the IVsSolutionBuildManager2 interface
    /// of the solution build manager service.
    /// </summary>
    [NotNull]
    internal static IVsSolutionBuildManager2 IVsSolutionBuildManager([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsSolutionBuildManager, IVsSolutionBuildManager2>();
    }

    [NotNull]
    internal static IVsTextManager IVsTextManager([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsTextManager, IVsTextManager>();
    }

    [NotNull]
    internal static IVsTrackProjectDocuments2 IVsTrackProjectDocuments2([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsTrackProjectDocuments, IVsTrackProjectDocuments2>();
    }
    
    [NotNull]
    internal static IVsUIShell IVsUIShell([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsUIShell, IVsUIShell>();
    }

    [NotNull]
    internal static IVsUIShellOpenDocument IVsUIShellOpenDocument([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsUIShellOpenDocument, IVsUIShellOpenDocument>();
    }

    [NotNull]
    internal static IVsWebBrowsingService IVsWebBrowsingService([NotNull] this IServiceProvider sp)
    {
      return sp.GetService<SVsWebBrowsingService, IVsWebBrowsingService>();
    }
  }

  public class JetVisualStudioHost : IJetHost
  {
    /// <summary>
    /// This is the leading part of the configuration name built in GetEnvironmentConfiguration,
    /// followed by two-digit major and minor version numbers.
    /// </summary>
    public static readonly string ConfigurationVsPrefix = "VS";

    //
    // cached instance
    // 
    private static JetVisualStudioHost myJetVisualStudioHost;

    /// <summary>
    /// It is set once in the constructor and exposed unchanged through Environment.
    /// </summary>
    private readonly JetEnvironment myEnvironment;

    /// <summary>
    /// The order matters: the shell version is recorded first, then the containers are built and
    /// composed, and the environment is created before wrapper discovery.
    /// </summary>
    private JetVisualStudioHost([NotNull] IServiceProvider vsServiceProvider)
    {
      if (vsServiceProvider == null)
        throw new ArgumentNullException("vsServiceProvider");

      // The IDE's version as its shell gives it, e.g. "11.0.50727.1 RTMREL" (the version, then the build's branch).
      VsEnvironmentInformation.Discovery.VsVersionFromShell = new Version(vsServiceProvider.IVsShell().GetProperty<string>(
        JetBrains.VsIntegration.Interop.Declarations.VsShell.VSSPROPID.VSSPROPID_ReleaseVersion).Split(' ')[0]);

      // The lifetime definition is dropped after its Lifetime is taken, so nothing in this class
      // can end it. The host's containers live as long as the eternal parent.
      Lifetime jetHostLifetime = Lifetimes.Define(EternalLifetime.Instance, "JetVisualStudioHost::Eternal").Lifetime;
      var containerVsHostInfo = new ComponentContainer(jetHostLifetime, "VsHostInfo");

      var vsServices = new VsServiceProviderComponentContainer(jetHostLifetime, vsServiceProvider);
      // The host-info container is linked to the container that exposes Visual Studio services
      // from the provider.
      containerVsHostInfo.ChainTo(vsServices);      

      // The root suffix is derived from the four-part IDE version and the local registry service,
      // and passed in with the raw app command line service.
      var commandLine = new VsHostCommandLine(
        vsServiceProvider.IVsAppCommandLine(),
        VsEnvironmentInformation.Discovery.GetVsRootSuffix(
          VsEnvironmentInformation.Discovery.GetVsVersion4(),
          vsServiceProvider.ILocalRegistry2()));
      // The main window gets the provider through a RawVsServiceProvider wrapper, not as the bare
      // interop interface.
      var mainWindow = new VsMainWindow(new RawVsServiceProvider(vsServiceProvider));

      // Both objects are injected before Compose so the composed container includes them.
      containerVsHostInfo.Inject(commandLine);
      containerVsHostInfo.Inject(mainWindow);

      containerVsHostInfo.Compose();

      // The environment receives the same eternal lifetime, a configuration named from the IDE
      // version, and the composed host-info container.
      myEnvironment = new JetEnvironment(
        jetHostLifetime,
        GetEnvironmentConfiguration(vsServiceProvider),
        containerVsHostInfo);

      // The part catalog set exists only once the environment has been constructed, so this call
      // cannot move earlier in the constructor.
      vsServices.DiscoverInterfaceWrappersInCatalog(myEnvironment.EnvironmentPartCatalogSet);
    }

    /// <summary>Return a existing or new host</summary>
    [NotNull]
    public static JetVisualStudioHost GetOrCreateHost([NotNull] IServiceProvider vsServiceProvider)
    {
      // The argument is checked before the cache, so a null provider throws even when a host
      // already exists.
      if (vsServiceProvider == null)
        throw new ArgumentNullException("vsServiceProvider");

      // Only the first call's provider is used to build the host; later calls return the cached
      // instance and ignore their argument.
      return myJetVisualStudioHost ??
             (myJetVisualStudioHost = new JetVisualStudioHost(vsServiceProvider));
    }

    [NotNull]
    private static JetEnvironment.JetEnvironmentConfiguration GetEnvironmentConfiguration(
      [NotNull] IServiceProvider vsServiceProvider)
    {
      if (vsServiceProvider == null)
        throw new ArgumentNullException("vsServiceProvider");

      // The configuration name uses the four-part IDE version, not the version string parsed from
      // the shell in the constructor.
      var vsVersion = VsEnvironmentInformation.Discovery.GetVsVersion4();

      // Major and minor are padded to two digits. For example, version 10.0 gives "VS1000" and
      // version 9.0 gives "VS0900".
      var confShort = string.Format("{0}{1:00}{2:00}", ConfigurationVsPrefix, vsVersion.Major, vsVersion.Minor);
      return new JetEnvironment.JetEnvironmentConfiguration(confShort);
    }

    public JetEnvironment Environment
    {
      get { return myEnvironment; }
    }
  }
}
