// Stand-in for the Visual Studio IDE: the answers of its shell services, as a plain IDE of the given version (no
// solution open until a package opens one), no open document, no selection and no editor of its own gives them. Only what a package asks on start
// is answered here; the conventions of Service answer sinks and cookies, the rest is logged as not answered.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using EnvDTE;
using EnvDTE80;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.TextManager.Interop;

namespace VisualStudioHost
{
  /// <summary>
  /// The IDE itself: its version, install folder and registry root.
  /// </summary>
  public sealed class Ide
  {
    /// <summary>
    /// The IDE's full version, as the file version of its environment DLL and its shell give it (e.g. 11.0.50727.1).
    /// </summary>
    public readonly Version Version;

    public readonly string InstallDirectory = AppDomain.CurrentDomain.BaseDirectory;

    /// <summary>
    /// The IDE's command-line options, by name (without the slash); a switch without a value has an empty one.
    /// </summary>
    public readonly IDictionary<string, string> Options;

    /// <summary>
    /// The packages the IDE has loaded, by package GUID.
    /// </summary>
    public readonly Dictionary<Guid, IVsPackage> Packages = new Dictionary<Guid, IVsPackage>();

    public Ide(Version version, IDictionary<string, string> options)
    {
      Version = version;
      Options = options;
    }

    /// <summary>
    /// The IDE's registry root, named after its major.minor version (e.g. Software\Microsoft\VisualStudio\11.0).
    /// </summary>
    public string RegistryRoot
    {
      get { return @"Software\Microsoft\VisualStudio\" + Version.ToString(2); }
    }

    /// <summary>
    /// The shell services a package asks for on start, each answering as this IDE does.
    /// </summary>
    public ServiceProvider CreateServices()
    {
      var services = new ServiceProvider();
      services.Add(typeof(SVsShell), new Service("SVsShell", new ShellAnswers(this), typeof(IVsShell)));
      services.Add(typeof(SVsUIShell), new Service("SVsUIShell", new UIShellAnswers(), typeof(IVsUIShell), typeof(IVsUIShell2)));
      var solution = new SolutionAnswers();
      var dte = new DteAnswers(this, solution);
      services.Add(typeof(SDTE), dte.Service = new Service("SDTE", dte, typeof(DTE), typeof(DTE2)));
      services.Add(typeof(SVsAppCommandLine), new Service("SVsAppCommandLine", new AppCommandLineAnswers(this), typeof(IVsAppCommandLine)));
      services.Add(typeof(SLocalRegistry), new Service("SLocalRegistry", new LocalRegistryAnswers(this), typeof(ILocalRegistry), typeof(ILocalRegistry2)));
      services.Add(typeof(SVsSolution), solution.Service = new Service("SVsSolution", solution, typeof(IVsSolution), typeof(IVsSolution4)));
      services.Add(typeof(SVsSolutionBuildManager), new Service("SVsSolutionBuildManager", new NoAnswers(), typeof(IVsSolutionBuildManager2)));
      services.Add(typeof(SVsTrackProjectDocuments), new Service("SVsTrackProjectDocuments", new NoAnswers(), typeof(IVsTrackProjectDocuments2)));
      services.Add(typeof(SVsFileChangeEx), new Service("SVsFileChangeEx", new NoAnswers(), typeof(IVsFileChangeEx)));
      services.Add(typeof(SVsRunningDocumentTable), new Service("SVsRunningDocumentTable", new NoAnswers(), typeof(IVsRunningDocumentTable)));
      services.Add(typeof(SVsRegisterEditors), new Service("SVsRegisterEditors", new NoAnswers(), typeof(IVsRegisterEditors)));
      services.Add(typeof(SVsShellMonitorSelection), new Service("SVsShellMonitorSelection", new MonitorSelectionAnswers(), typeof(IVsMonitorSelection)));
      services.Add(typeof(SVsTextManager), new Service("SVsTextManager", new NoAnswers(), typeof(IVsTextManager), typeof(IVsTextManager2), typeof(IVsHiddenTextManager)));
      // command and menu services: the command dispatcher, priority command targets, named commands and menus
      services.Add(typeof(SUIHostCommandDispatcher), new Service("SUIHostCommandDispatcher", new CommandDispatcherAnswers(), typeof(IOleCommandTarget)));
      services.Add(typeof(SVsRegisterPriorityCommandTarget), new Service("SVsRegisterPriorityCommandTarget", new NoAnswers(), typeof(IVsRegisterPriorityCommandTarget)));
      services.Add(typeof(EnvDTE.IVsProfferCommands), new Service("SVsProfferCommands", new ProfferCommandsAnswers(), typeof(EnvDTE.IVsProfferCommands), typeof(IVsProfferCommands2), typeof(IVsProfferCommands3)));
      services.Add(typeof(SVsCmdNameMapping), new Service("SVsCmdNameMapping", new NoAnswers(), typeof(IVsCmdNameMapping)));
      return services;
    }
  }

  /// <summary>
  /// A service that answers only by the conventions (sinks and cookies).
  /// </summary>
  public sealed class NoAnswers
  {
  }

  public sealed class ShellAnswers
  {
    private readonly Ide myIde;

    public ShellAnswers(Ide ide)
    {
      myIde = ide;
    }

    public int GetProperty(int propid, out object pvar)
    {
      switch (propid)
      {
      case (int) __VSSPROPID.VSSPROPID_Zombie:
        pvar = false; // the IDE is up, not starting and not shutting down
        return Service.S_OK;
      case (int) __VSSPROPID.VSSPROPID_IsInCommandLineMode:
        pvar = false;
        return Service.S_OK;
      case (int) __VSSPROPID.VSSPROPID_InstallDirectory:
        pvar = myIde.InstallDirectory;
        return Service.S_OK;
      case (int) __VSSPROPID.VSSPROPID_VirtualRegistryRoot:
        pvar = myIde.RegistryRoot;
        return Service.S_OK;
      case (int) __VSSPROPID5.VSSPROPID_ReleaseVersion:
        pvar = myIde.Version + " (stand-in host)"; // the version, then the build's branch
        return Service.S_OK;
      }
      pvar = null;
      return Service.E_NOTIMPL;
    }

    public int IsPackageLoaded(ref Guid guidPackage, out IVsPackage ppPackage)
    {
      myIde.Packages.TryGetValue(guidPackage, out ppPackage);
      return Service.S_OK;
    }
  }

  public sealed class UIShellAnswers
  {
    public int GetDialogOwnerHwnd(out IntPtr phwnd)
    {
      phwnd = IntPtr.Zero; // no main window: a stand-in has no windows of its own
      return Service.S_OK;
    }

    public int EnableModeless(int fEnable)
    {
      return Service.S_OK;
    }
  }

  public sealed class DteAnswers
  {
    private readonly Ide myIde;

    private readonly Solution mySolution;

    public Service Service;

    public DteAnswers(Ide ide, SolutionAnswers solution)
    {
      myIde = ide;
      mySolution = (Solution) new Service("DTE.Solution", new DteSolutionAnswers(solution), typeof(Solution)).GetTransparentProxy();
    }

    /// <summary>
    /// An extension object of the IDE by its type's full name (e.g. the TFS version control's), made from the loaded
    /// assemblies or the assembly named as its namespace, with the IDE's object model if it takes it.
    /// </summary>
    public object GetObject(string name)
    {
      var type = AppDomain.CurrentDomain.GetAssemblies().Select(a => a.GetType(name)).FirstOrDefault(t => t != null) ??
                 System.Reflection.Assembly.Load(name.Substring(0, name.LastIndexOf('.'))).GetType(name, true);
      return type.GetConstructor(new[] {typeof(DTE)}) != null ? Activator.CreateInstance(type, Service.GetTransparentProxy()) : Activator.CreateInstance(type);
    }

    public string get_Version()
    {
      return myIde.Version.ToString(2);
    }

    public string get_Name()
    {
      return "Microsoft Visual Studio";
    }

    public string get_FullName()
    {
      return Path.Combine(myIde.InstallDirectory, "devenv.exe");
    }

    public string get_RegistryRoot()
    {
      return myIde.RegistryRoot;
    }

    public string get_CommandLineArguments()
    {
      return "";
    }

    public vsIDEMode get_Mode()
    {
      return vsIDEMode.vsIDEModeDesign;
    }

    public int get_LocaleID()
    {
      return 1033;
    }

    public bool get_SuppressUI()
    {
      return false;
    }

    public Solution get_Solution()
    {
      return mySolution;
    }
  }

  /// <summary>
  /// The IDE's solution object.
  /// </summary>
  public sealed class DteSolutionAnswers
  {
    private readonly SolutionAnswers mySolution;

    public DteSolutionAnswers(SolutionAnswers solution)
    {
      mySolution = solution;
    }

    public bool get_IsOpen()
    {
      return mySolution.File != null;
    }

    public string get_FullName()
    {
      return mySolution.File ?? "";
    }

    public int get_Count()
    {
      return 0;
    }
  }

  public sealed class AppCommandLineAnswers
  {
    private readonly Ide myIde;

    public AppCommandLineAnswers(Ide ide)
    {
      myIde = ide;
    }

    public int GetOption(string pszOptionName, out int pfOptionPresent, out string pbstrOptionValue)
    {
      pfOptionPresent = myIde.Options.TryGetValue(pszOptionName, out pbstrOptionValue) ? 1 : 0;
      return Service.S_OK;
    }
  }

  public sealed class LocalRegistryAnswers
  {
    private readonly Ide myIde;

    public LocalRegistryAnswers(Ide ide)
    {
      myIde = ide;
    }

    public int GetLocalRegistryRoot(out string pbstrRoot)
    {
      pbstrRoot = myIde.RegistryRoot;
      return Service.S_OK;
    }
  }

  /// <summary>
  /// The IDE's solution: none, or the solution file opened (without projects); the solution's event sinks hear of it.
  /// </summary>
  public sealed class SolutionAnswers
  {
    public Service Service;

    public string File;

    public int OpenSolutionFile(uint grfOpenOpts, string pszFilename)
    {
      File = Path.GetFullPath(pszFilename);
      foreach (var sink in Service.Sinks.Values.OfType<IVsSolutionEvents>().ToList())
        sink.OnAfterOpenSolution(null, 0);
      return Service.S_OK;
    }

    public int GetProperty(int propid, out object pvar)
    {
      switch (propid)
      {
      case (int) __VSPROPID.VSPROPID_IsSolutionOpen:
        pvar = File != null;
        return Service.S_OK;
      case (int) __VSPROPID.VSPROPID_IsSolutionOpening:
        pvar = false;
        return Service.S_OK;
      case (int) __VSPROPID.VSPROPID_ProjectCount:
        pvar = 0;
        return Service.S_OK;
      }
      pvar = null;
      return Service.E_NOTIMPL;
    }

    public int IsBackgroundSolutionLoadEnabled(out bool pfIsEnabled)
    {
      pfIsEnabled = false; // projects load as the solution opens
      return Service.S_OK;
    }

    public int GetSolutionInfo(out string pbstrSolutionDirectory, out string pbstrSolutionFile, out string pbstrUserOptsFile)
    {
      // no solution: nothing to name
      pbstrSolutionDirectory = File == null ? null : Path.GetDirectoryName(File) + Path.DirectorySeparatorChar;
      pbstrSolutionFile = File;
      pbstrUserOptsFile = File == null ? null : Path.ChangeExtension(File, ".suo");
      return Service.S_OK;
    }
  }

  public sealed class MonitorSelectionAnswers
  {
    private readonly Dictionary<Guid, uint> myContextCookies = new Dictionary<Guid, uint>();

    public int GetCmdUIContextCookie(ref Guid rguidCmdUI, out uint pdwCmdUICookie)
    {
      if (!myContextCookies.TryGetValue(rguidCmdUI, out pdwCmdUICookie))
        myContextCookies[rguidCmdUI] = pdwCmdUICookie = (uint) myContextCookies.Count + 1;
      return Service.S_OK;
    }

    public int IsCmdUIContextActive(uint dwCmdUICookie, out int pfActive)
    {
      pfActive = 0; // no UI context is on: nothing is open or selected
      return Service.S_OK;
    }

    public int GetCurrentElementValue(uint elementid, out object pvarValue)
    {
      pvarValue = null; // no window frame, document or other element is current
      return Service.S_OK;
    }

    public int GetCurrentSelection(out IntPtr ppHier, out uint pitemid, out IVsMultiItemSelect ppMIS, out IntPtr ppSC)
    {
      ppHier = IntPtr.Zero;
      pitemid = unchecked((uint) -1); // VSITEMID_NIL: nothing is selected
      ppMIS = null;
      ppSC = IntPtr.Zero;
      return Service.S_OK;
    }
  }

  /// <summary>
  /// The commands packages add by name at run time: each name gets a command id of its own in the command set given.
  /// </summary>
  public sealed class ProfferCommandsAnswers
  {
    private readonly Dictionary<string, uint> myCommands = new Dictionary<string, uint>();

    private uint myLastId;

    public int AddNamedCommand2(ref Guid pguidPackage, ref Guid pguidCmdGroup, string pszCmdNameCanonical, out uint pdwCmdId, string pszCmdNameLocalized,
      string pszBtnText, string pszCmdTooltip, string pszSatelliteDLL, uint dwBitmapResourceId, uint dwBitmapImageIndex, uint dwCmdFlagsDefault,
      uint cUIContexts, Guid[] rgguidUIContexts, uint dwUIElementType)
    {
      if (myCommands.TryGetValue(pszCmdNameCanonical, out pdwCmdId))
        return 1; // S_FALSE: the command was there already
      myCommands[pszCmdNameCanonical] = pdwCmdId = ++myLastId;
      return Service.S_OK;
    }

    public int RemoveNamedCommand(string pszCmdNameCanonical)
    {
      return myCommands.Remove(pszCmdNameCanonical) ? Service.S_OK : unchecked((int) 0x80070057); // E_INVALIDARG: no such command
    }
  }

  public sealed class CommandDispatcherAnswers
  {
    public const int OLECMDERR_E_UNKNOWNGROUP = unchecked((int) 0x80040104);

    public int QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
    {
      return OLECMDERR_E_UNKNOWNGROUP; // the IDE of a stand-in has no commands of its own
    }

    public int Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
      return OLECMDERR_E_UNKNOWNGROUP;
    }
  }
}
