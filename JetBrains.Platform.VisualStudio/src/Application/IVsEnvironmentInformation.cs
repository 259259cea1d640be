using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Application
{
  /// <summary>
  /// Represents general information about the environment in which a Visual Studio-hosted product is installed and run.
  /// </summary>
  public interface IVsEnvironmentInformation
  {
    /// <summary>
    /// Gets the root install directory of the VS or VS SDK installation. Example: "C:\Program Files (x86)\Microsoft Visual Studio 9.0".
    /// </summary>
    [NotNull]
    FileSystemPath DevEnvInstallDir { get; }

    /// <summary>
    /// Gets the 'hive' part of Visual Studio registry path (see msdn for details).
    /// </summary>
    [NotNull]
    string VsHive { get; }

    /// <summary>
    /// Gets the root suffix part of VS installation (like "Exp").
    /// </summary>
    [NotNull]
    string VsRootSuffix { get; }

    /// <summary>
    /// Two-component form of the version, next to VsVersion4.
    /// </summary>
    [NotNull]
    Version VsVersion2 { get; }

    /// <summary>
    /// Four-component form of the same version.
    /// </summary>
    [NotNull]
    Version VsVersion4 { get; }

    /// <summary>
    ///  Gets the section of the Windows registry under which information is stored for all users of the current Visual Studio version. 
    /// </summary>
    string GetVisualStudioGlobalRegistryPath();

    /// <summary>
    /// Returns the product data folder under the given special folder, such as application data.
    /// </summary>
    [NotNull]
    FileSystemPath GetVsAppDataPath(Environment.SpecialFolder spec);

    /// <summary>
    /// Gets the registry key for VsHive named by <paramref name="sSubkey"/>. 
    /// </summary>
    string GetVsRegistryKey(string sSubkey);

    /// <summary>
    /// Gets the VS install directory from HKCU registry key like Software\Microsoft\VisualStudio\8.0\Setup.
    /// </summary>
    [NotNull]
    FileSystemPath GetVsInstallDirFromRegistry();
  }
}
