/*
 * Lists the .NET frameworks, platforms, reference assembly folders and SDKs found on this machine,
 * with the paths of framework directories and reference assembly roots. Callers read results
 * through the getters and subscribe to DetectionDataChanged to learn when detection data has
 * changed.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.ProjectModel.Impl.Sdk;
using JetBrains.Util;

namespace JetBrains.ProjectModel.impl
{
  /// <summary>
  /// Finds the frameworks, reference assemblies and SDKs installed on this machine.
  /// </summary>
  public interface IFrameworkDetectionHelper
  {
    /// <summary>
    /// Unlike the list getters further down, these three are not marked NotNull, so callers should
    /// allow for null.
    /// </summary>
    IList<LightPlatformDefinition> GetSilverlightPlatforms();
    IList<LightPlatformDefinition> GetCompactPlatforms();
    IList<LightPlatformDefinition> GetMicroFrameworkPlatforms();
    [NotNull] IList<PlatformInfo> GetThirdPartyFrameworks();
    /// <summary>
    /// The machine-specific lookups come in as callbacks: the assembly folders for a platform id,
    /// the runtime directory for a version, and a predicate taking a runtime version.
    /// </summary>
    [NotNull] IList<PlatformInfo> GetFrameworksFromReferenceAssembliesFolder([NotNull] FileSystemPath path,
                                                                            [NotNull] Func<PlatformID, IList<FileSystemPath>> getAssemblyFolders,
                                                                            [NotNull] Func<Version, FileSystemPath> getRuntimeDir,
                                                                            [NotNull] Func<Version, bool> addRuntimeFramework);
    [NotNull] IList<SdkInfo> GetWindowsSdk();
    [NotNull] IList<SdkInfo> GetDotNetSdk();
    [NotNull] FileSystemPath GetNetFrameworkReferenceAssembliesPath();
    [NotNull] FileSystemPath GetNetCoreFrameworkReferenceAssembliesPath();
    [NotNull] FileSystemPath GetWindows8PlatfromSdkFolder();
    [NotNull] FileSystemPath GetNetFrameworkV3AssembliesPath(int minorVersion);
    [NotNull] FileSystemPath[] GetNetFrameworkGlobalAssemblyFolders();
    [NotNull] FileSystemPath[] GetNetFrameworkAssemblyFolders(Version version);
    [NotNull] FileSystemPath GetNetFrameworkDirectory(Version version);
    Version[] EnumerateInstalledNetFrameworks();
    ICollection<FileSystemPath> GetSdkInstallationFolders();

    /// <summary>
    /// Results taken from the getters above may be out of date once this event is raised.
    /// </summary>
    event Action DetectionDataChanged;
  }
}
