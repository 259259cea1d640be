using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using JetBrains.Application;
using JetBrains.DataFlow;
using JetBrains.SyneLio.Common;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.SyneLio.VsC2005Integration
{
  /// <summary>
  /// The add-in's view of the IDE it runs in (SyneLio.Common's VsIntegrationHelper), on the platform's IDE
  /// information and the IDE's services; a service is asked for only when a call needs it.
  /// </summary>
  [ShellComponent]
  public class VsIntegrationHelperImpl : VsIntegrationHelper
  {
    private readonly IVsEnvironmentInformation myEnvironmentInformation;
    private readonly JetBrains.Util.Lazy.Lazy<DTE> myDte;
    private readonly JetBrains.Util.Lazy.Lazy<JetBrains.VsIntegration.Interop.Shim.Shell.IVsShell> myVsShell;
    private readonly JetBrains.Util.Lazy.Lazy<IVsFileChangeEx> myFileChange;
    private readonly JetBrains.Util.Lazy.Lazy<IVsRunningDocumentTable> myRdt;

    public VsIntegrationHelperImpl(IVsEnvironmentInformation environmentInformation, JetBrains.Util.Lazy.Lazy<DTE> dte,
      JetBrains.Util.Lazy.Lazy<JetBrains.VsIntegration.Interop.Shim.Shell.IVsShell> vsShell, JetBrains.Util.Lazy.Lazy<IVsFileChangeEx> fileChange,
      JetBrains.Util.Lazy.Lazy<IVsRunningDocumentTable> rdt)
    {
      myEnvironmentInformation = environmentInformation;
      myDte = dte;
      myVsShell = vsShell;
      myFileChange = fileChange;
      myRdt = rdt;
    }

    public override Version VsVersion2
    {
      get { return myEnvironmentInformation.VsVersion2; }
    }

    public override string GetVsVersionString()
    {
      return myEnvironmentInformation.VsVersion4.ToString();
    }

    /// <summary>
    /// The version of the assembly of the loaded package with that GUID; null when no such package is loaded.
    /// </summary>
    public override Version GetPackageVersion(Guid packageGuid)
    {
      IVsPackage package;
      if (myVsShell.Value.RawNotNull.IsPackageLoaded(ref packageGuid, out package) != 0 || package == null)
        return null;
      return package.GetType().Assembly.GetName().Version;
    }

    /// <summary>
    /// Reloads the documents open in the IDE at these paths from disk; paths no document is open at are skipped.
    /// </summary>
    public override void ReloadDocuments(IEnumerable<string> paths)
    {
      foreach (string path in paths)
      {
        IVsHierarchy hierarchy;
        uint itemId, cookie;
        IntPtr docData;
        if (myRdt.Value.FindAndLockDocument((uint) _VSRDTFLAGS.RDT_NoLock, path, out hierarchy, out itemId, out docData, out cookie) != 0 || docData == IntPtr.Zero)
          continue;
        try
        {
          var persistDocData = Marshal.GetObjectForIUnknown(docData) as IVsPersistDocData;
          if (persistDocData != null)
            persistDocData.ReloadDocData(0);
        }
        finally
        {
          Marshal.Release(docData);
        }
      }
    }

    /// <summary>
    /// The documents at these paths are reloaded when the cookie is disposed.
    /// </summary>
    public override IDisposable GetScheduleReloadCookie(IEnumerable<string> paths)
    {
      var list = paths.ToList();
      return Disposable.CreateAction(() => ReloadDocuments(list));
    }

    public override IDisposable GetSuspendWatchFilesCookie(params string[] files)
    {
      return GetSuspendWatchFilesCookie((IEnumerable<string>) files);
    }

    /// <summary>
    /// The IDE ignores changes to these files until the cookie is disposed.
    /// </summary>
    public override IDisposable GetSuspendWatchFilesCookie(IEnumerable<string> files)
    {
      var list = files.ToList();
      foreach (string file in list)
        myFileChange.Value.IgnoreFile(0, file, 1);
      return Disposable.CreateAction(() =>
      {
        foreach (string file in list)
          myFileChange.Value.IgnoreFile(0, file, 0);
      });
    }

    public override void ExecuteCommand(string cmdName, string parameters)
    {
      myDte.Value.ExecuteCommand(cmdName, parameters);
    }

    public override object GetObject(string name)
    {
      return myDte.Value.GetObject(name);
    }

    /// <summary>
    /// The full path of the file of that name in the IDE's install folder or below it; null when there is none.
    /// </summary>
    public override string LocateFileInVSInstallDir(string fileName)
    {
      var installDir = myEnvironmentInformation.DevEnvInstallDir;
      if (installDir.IsEmpty || !Directory.Exists(installDir.FullPath))
        return null;
      return Directory.EnumerateFiles(installDir.FullPath, fileName, SearchOption.AllDirectories).FirstOrDefault();
    }

    public override string GetRegistryPath()
    {
      return myEnvironmentInformation.GetVisualStudioGlobalRegistryPath();
    }
  }
}
