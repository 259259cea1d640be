using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Shell.Interop;
using IServiceProvider = Microsoft.VisualStudio.OLE.Interop.IServiceProvider;

namespace JetBrains.VsIntegration.Package
{
  /// <summary>
  /// The package contract the IDE calls: it gets the site (<see cref="IVsPackage.SetSite"/>), asks whether the package may
  /// close and closes it, creates its tool windows and property pages, and routes commands to it.
  /// The site is published as the <see cref="Site"/> property; commands go to the registered handlers in turn.
  /// </summary>
  [ComVisible(true)]
  public abstract class VsPackageSdkStub : IVsPackage, IOleCommandTarget, IServiceProvider
  {
    /// <summary>
    /// Executes a command. Returns <see cref="HResults.OLECMDERR_E_UNKNOWNGROUP"/> or <see cref="HResults.OLECMDERR_E_NOTSUPPORTED"/>
    /// for commands it does not handle, so that the next handler is asked.
    /// </summary>
    public delegate HResults ExecHandler(CommandID commandid, OLECMDEXECOPT olecmdexecopt, IntPtr vIn, IntPtr vOut);

    /// <summary>
    /// Fills the status of the commands. Returns <see cref="HResults.OLECMDERR_E_UNKNOWNGROUP"/> or
    /// <see cref="HResults.OLECMDERR_E_NOTSUPPORTED"/> for commands it does not handle, so that the next handler is asked.
    /// </summary>
    public unsafe delegate HResults QueryStatusHandler(ref Guid guidGroupRef, uint nCmds, OLECMD[] oleCmd, OLECMDTEXT* pOleText);

    /// <summary>
    /// Lives while the package lives; terminated when the IDE closes the package.
    /// </summary>
    protected readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables = Lifetimes.Define(EternalLifetime.Instance);

    /// <summary>
    /// The site the IDE gave the package, Null before <see cref="IVsPackage.SetSite"/> and after the package is closed.
    /// </summary>
    [NotNull] public readonly IProperty<IServiceProvider> Site;

    [NotNull] protected readonly List<ExecHandler> myExecHandlers = new List<ExecHandler>();

    [NotNull] protected readonly List<QueryStatusHandler> myQueryStatusHandlers = new List<QueryStatusHandler>();

    protected VsPackageSdkStub()
    {
      Site = new Property<IServiceProvider>(Disposables, "Site");
    }

    /// <summary>
    /// Gets a service of the site by the service type's GUID, or Null when there is no site or no such service.
    /// </summary>
    [CanBeNull]
    public object GetService([NotNull] Type serviceType)
    {
      if (serviceType == null) throw new ArgumentNullException("serviceType");
      var site = Site.Value;
      return site == null ? null : site.TryGetService(serviceType.GUID, VSConstants.IID_IUnknown);
    }

    /// <summary>
    /// Fills the property page with the given GUID. None by default.
    /// </summary>
    protected virtual unsafe HResults GetPropertyPage(ref Guid guid, VSPROPSHEETPAGE* pPage)
    {
      return HResults.E_NOTIMPL;
    }

    #region IVsPackage Members

    int IVsPackage.SetSite(IServiceProvider psp)
    {
      Site.Value = psp;
      return VSConstants.S_OK;
    }

    int IVsPackage.QueryClose(out int pfCanClose)
    {
      pfCanClose = 1;
      return VSConstants.S_OK;
    }

    int IVsPackage.Close()
    {
      // The site goes first, so what lives per site is undone while the package is still alive.
      Site.Value = null;
      Disposables.Terminate();
      return VSConstants.S_OK;
    }

    int IVsPackage.GetAutomationObject(string pszPropName, out object ppDisp)
    {
      ppDisp = null;
      return VSConstants.E_NOTIMPL;
    }

    int IVsPackage.CreateTool(ref Guid rguidPersistenceSlot)
    {
      // The tool windows are made by the package's own tool window factory, if it has one.
      var factory = this as IVsToolWindowFactory;
      return factory != null ? factory.CreateToolWindow(ref rguidPersistenceSlot, 0) : VSConstants.E_NOTIMPL;
    }

    int IVsPackage.ResetDefaults(uint grfFlags)
    {
      return VSConstants.S_OK;
    }

    unsafe int IVsPackage.GetPropertyPage(ref Guid rguidPage, VSPROPSHEETPAGE[] ppage)
    {
      if (ppage == null || ppage.Length == 0) return VSConstants.E_INVALIDARG;
      fixed (VSPROPSHEETPAGE* pPage = ppage)
        return unchecked((int) GetPropertyPage(ref rguidPage, pPage));
    }

    #endregion

    #region IOleCommandTarget Members

    unsafe int IOleCommandTarget.QueryStatus(ref Guid pguidCmdGroup, uint cCmds, OLECMD[] prgCmds, IntPtr pCmdText)
    {
      var result = HResults.OLECMDERR_E_UNKNOWNGROUP;
      foreach (var handler in myQueryStatusHandlers.ToArray())
      {
        var hr = handler(ref pguidCmdGroup, cCmds, prgCmds, (OLECMDTEXT*) pCmdText);
        if (hr == HResults.OLECMDERR_E_NOTSUPPORTED)
          result = hr; // the group is known to some handler, but not the command
        else if (hr != HResults.OLECMDERR_E_UNKNOWNGROUP)
          return unchecked((int) hr);
      }
      return unchecked((int) result);
    }

    int IOleCommandTarget.Exec(ref Guid pguidCmdGroup, uint nCmdID, uint nCmdexecopt, IntPtr pvaIn, IntPtr pvaOut)
    {
      // The low word holds the execution option, the high word the help and parameter-list flags.
      var commandid = new CommandID(pguidCmdGroup, unchecked((int) nCmdID));
      var option = (OLECMDEXECOPT) (nCmdexecopt & 0xFFFF);
      var result = HResults.OLECMDERR_E_UNKNOWNGROUP;
      foreach (var handler in myExecHandlers.ToArray())
      {
        var hr = handler(commandid, option, pvaIn, pvaOut);
        if (hr == HResults.OLECMDERR_E_NOTSUPPORTED)
          result = hr;
        else if (hr != HResults.OLECMDERR_E_UNKNOWNGROUP)
          return unchecked((int) hr);
      }
      return unchecked((int) result);
    }

    #endregion

    #region IServiceProvider Members

    int IServiceProvider.QueryService(ref Guid guidService, ref Guid riid, out IntPtr ppvObject)
    {
      // The package proffers no services of its own through the IDE; its services live in the environment.
      ppvObject = IntPtr.Zero;
      return VSConstants.E_NOINTERFACE;
    }

    #endregion
  }
}
