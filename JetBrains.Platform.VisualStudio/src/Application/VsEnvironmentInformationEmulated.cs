/*
 * Supplies Visual Studio environment facts, such as version, hive, root suffix, registry paths,
 * install directory and app-data paths, from a version and root suffix given to the constructor
 * instead of from the running host. The version is normalized once to four non-negative parts.
 * Registry paths are built from a hive string, which is "Major.Minor" followed by the suffix, and
 * passed to the static discovery helpers.
 */
using System;
using System.Text;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Application
{
  public class VsEnvironmentInformationEmulated : IVsEnvironmentInformation
  {
    private readonly Version myVsVersion4;

    private readonly string myRootSuffix;

    public VsEnvironmentInformationEmulated([NotNull] Version versionVs, [CanBeNull] string sRootSuffix)
    {
      if(versionVs == null)
        throw new ArgumentNullException("versionVs");
      myVsVersion4 = new Version(Math.Max(versionVs.Major, 0), Math.Max(versionVs.Minor, 0), Math.Max(versionVs.Build, 0), Math.Max(versionVs.Revision, 0));
      myRootSuffix = sRootSuffix;
    }

    FileSystemPath IVsEnvironmentInformation.DevEnvInstallDir
    {
      get { return GetInstallDirCore(); }
    }

    private FileSystemPath GetInstallDirCore()
    {
      // The install directory is looked up under the bare "Major.Minor" key, so the root suffix
      // plays no part here.
      return VsEnvironmentInformation.Discovery.GetVsInstallDirFromRegistry(VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(myVsVersion4.ToString(2)));
    }

    string IVsEnvironmentInformation.VsHive
    {
      get { return GetHiveCore(); }
    }

    private string GetHiveCore()
    {
      // For example, version 10.0 with suffix "Exp" gives "10.0Exp", and a null or empty suffix
      // gives "10.0".
      return StringUtil.IsEmpty(myRootSuffix) ? myVsVersion4.ToString(2) : myVsVersion4.ToString(2) + myRootSuffix;
    }

    string IVsEnvironmentInformation.VsRootSuffix
    {
      get { return myRootSuffix ?? ""; }
    }

    Version IVsEnvironmentInformation.VsVersion2
    {
      get { return new Version(myVsVersion4.Major, myVsVersion4.Minor); }
    }

    Version IVsEnvironmentInformation.VsVersion4
    {
      get { return myVsVersion4; }
    }

    string IVsEnvironmentInformation.GetVisualStudioGlobalRegistryPath()
    {
      return VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(GetHiveCore());
    }

    FileSystemPath IVsEnvironmentInformation.GetVsAppDataPath(Environment.SpecialFolder spec)
    {
      return VsEnvironmentInformation.Discovery.GetVsAppDataPath(spec, myVsVersion4, myRootSuffix);
    }

    string IVsEnvironmentInformation.GetVsRegistryKey(string sSubkey)
    {
      var sb = new StringBuilder();
      string sRoot = VsEnvironmentInformation.Discovery.GetVisualStudioRegistryPath(GetHiveCore());
      sb.Append(sRoot);
      // Adds a separator only when the root lacks one, so the path never gets a doubled backslash.
      if(!sRoot.EndsWith("\\", StringComparison.Ordinal))
        sb.Append('\\');
      // Drops one leading backslash, so "\Packages" and "Packages" both give "<root>\Packages"; a
      // null subkey throws here.
      if(sSubkey.StartsWith("\\"))
        sb.Append(sSubkey, 1, sSubkey.Length - 1);
      else
        sb.Append(sSubkey);
      return sb.ToString();
    }

    FileSystemPath IVsEnvironmentInformation.GetVsInstallDirFromRegistry()
    {
      return GetInstallDirCore();
    }
  }
}
