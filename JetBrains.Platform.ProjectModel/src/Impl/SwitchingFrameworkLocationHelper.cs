/*
 * Implements the framework detection interface by forwarding every query to a replaceable inner
 * helper. The inner helper is created lazily from GetDefaultHelper the first time it is needed.
 * Assigning a new helper raises DetectionDataChanged, so listeners can drop anything they derived
 * from the previous helper. Every query method goes through the Helper property, so each one reads
 * from whichever helper is current at the time of the call.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.ProjectModel.Impl.Sdk;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  [ShellComponent]
  public class SwitchingFrameworkLocationHelper : IFrameworkDetectionHelper
  {
    private IFrameworkDetectionHelper myHelper;

    /// <summary>
    /// Holds the helper that all queries are delegated to; it may be swapped at run time, for
    /// instance in place of the system default.
    /// </summary>
    public IFrameworkDetectionHelper Helper
    {
      // The first read creates and caches the default helper, so the field is null only until
      // something uses it.
      get { return myHelper ?? (myHelper = GetDefaultHelper()); }
      set
      {
        myHelper = value;
        // Raised after the assignment, so handlers that query this object already see the new
        // helper; assigning null also raises it and makes the next read fall back to the default
        // again.
        DetectionDataChanged();
      }
    }

    /// <summary>
    /// Virtual so that a derived class can supply a different default without setting Helper from
    /// outside.
    /// </summary>
    protected virtual IFrameworkDetectionHelper GetDefaultHelper()
    {
      return new SystemFrameworkLocationHelper();
    }

    public IList<LightPlatformDefinition> GetSilverlightPlatforms()
    {
      return Helper.GetSilverlightPlatforms();
    }

    public IList<LightPlatformDefinition> GetCompactPlatforms()
    {
      return Helper.GetCompactPlatforms();
    }

    public IList<PlatformInfo> GetThirdPartyFrameworks()
    {
      return Helper.GetThirdPartyFrameworks();
    }

    public IList<PlatformInfo> GetFrameworksFromReferenceAssembliesFolder(FileSystemPath path,
                                                                          Func<PlatformID, IList<FileSystemPath>> getAssemblyFolders,
                                                                          Func<Version, FileSystemPath> getRuntimeDir,
                                                                          Func<Version, bool> addRuntimeFramework)
    {
      return Helper.GetFrameworksFromReferenceAssembliesFolder(path, getAssemblyFolders, getRuntimeDir, addRuntimeFramework);
    }

    public IList<SdkInfo> GetWindowsSdk()
    {
      return Helper.GetWindowsSdk();
    }

    public IList<SdkInfo> GetDotNetSdk()
    {
      return Helper.GetDotNetSdk();
    }

    public IList<LightPlatformDefinition> GetMicroFrameworkPlatforms()
    {
      return Helper.GetMicroFrameworkPlatforms();
    }

    public FileSystemPath GetNetFrameworkReferenceAssembliesPath()
    {
      return Helper.GetNetFrameworkReferenceAssembliesPath();
    }

    public FileSystemPath GetNetCoreFrameworkReferenceAssembliesPath()
    {
      return Helper.GetNetCoreFrameworkReferenceAssembliesPath();
    }

    public FileSystemPath GetWindows8PlatfromSdkFolder()
    {
      return Helper.GetWindows8PlatfromSdkFolder();
    }

    public FileSystemPath GetNetFrameworkV3AssembliesPath(int minorVersion)
    {
      return Helper.GetNetFrameworkV3AssembliesPath(minorVersion);
    }

    public FileSystemPath[] GetNetFrameworkGlobalAssemblyFolders()
    {
      return Helper.GetNetFrameworkGlobalAssemblyFolders();
    }

    public FileSystemPath[] GetNetFrameworkAssemblyFolders(Version version)
    {
      return Helper.GetNetFrameworkAssemblyFolders(version);
    }

    public FileSystemPath GetNetFrameworkDirectory(Version version)
    {
      return Helper.GetNetFrameworkDirectory(version);
    }

    public Version[] EnumerateInstalledNetFrameworks()
    {
      return Helper.EnumerateInstalledNetFrameworks();
    }

    public ICollection<FileSystemPath> GetSdkInstallationFolders()
    {
      return Helper.GetSdkInstallationFolders();
    }

    /// <summary>
    /// Starts with an empty handler, so the setter can raise it without checking for null.
    /// </summary>
    public event Action DetectionDataChanged = () => { };
  }
}
