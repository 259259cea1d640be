/*
 * Determines which Visual Studio instance hosts the process and where it lives, reading everything
 * once at construction and exposing it through explicit IVsEnvironmentInformation members. The
 * nested static Discovery class does the work. The last segment of the ILocalRegistry2 root is the
 * hive, for example "10.0Exp", and removing the major.minor version from its start gives the root
 * suffix. The install directory is read from InstallDir under that root, falling back to the
 * folder of the loaded msenv.dll and then to the current directory. The version comes from
 * VsVersionFromShell if set, otherwise from msenv.dll's file version. Registry and app-data paths
 * are then composed from the hive, the two-part version and the suffix.
 */
using System;
using System.Text;
using Microsoft.Win32;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Util.Interop;
using JetBrains.VsIntegration.Extension;
using Microsoft.VisualStudio.Shell.Interop;
using VSLangProj;

namespace JetBrains.VsIntegration.Application
{
    [EnvironmentComponent(Sharing.Common)]
    public partial class VsEnvironmentInformation : IVsEnvironmentInformation
    {
        private readonly FileSystemPath myDevEnvDir;
        private readonly string myVsHive;
        private readonly string myVsRootSuffix;
        [NotNull] private readonly Version myVsVersion2;
        [NotNull] private readonly Version myVsVersion4;
        private readonly string myLocalRegistryRoot;

        public VsEnvironmentInformation(
            [NotNull] ILocalRegistry2 localRegistry2)
        {
            if (localRegistry2 == null) throw new ArgumentNullException("localRegistry2");

            // The version is read before the root suffix because GetVsRootSuffix needs it. If no
            // version can be found, GetVsVersion4 throws, and construction fails.
            myDevEnvDir = Discovery.GetDevEnvDir(localRegistry2);
            myVsVersion4 = Discovery.GetVsVersion4();
            // Build and revision are zeroed, so 10.0.30319.1 becomes 10.0.0.0. This two-part form
            // is what the app-data folder name uses.
            myVsVersion2 = new Version(myVsVersion4.Major, myVsVersion4.Minor, 0, 0); 
            myVsHive = Discovery.GetVsHive(localRegistry2);
            myVsRootSuffix = Discovery.GetVsRootSuffix(myVsVersion4, localRegistry2);
            myLocalRegistryRoot = localRegistry2.GetLocalRegistryRoot();
        }

        FileSystemPath IVsEnvironmentInformation.DevEnvInstallDir
        {
            get { return myDevEnvDir; }
        }

        string IVsEnvironmentInformation.VsHive
        {
            get { return myVsHive; }
        }

        string IVsEnvironmentInformation.VsRootSuffix
        {
            get { return myVsRootSuffix; }
        }

        Version IVsEnvironmentInformation.VsVersion2
        {
            get { return myVsVersion2; }
        }

        Version IVsEnvironmentInformation.VsVersion4
        {
            get { return myVsVersion4; }
        }

        string IVsEnvironmentInformation.GetVisualStudioGlobalRegistryPath()
        {
            return Discovery.GetVisualStudioRegistryPath(myVsHive);
        }

        FileSystemPath IVsEnvironmentInformation.GetVsAppDataPath(Environment.SpecialFolder spec)
        {
            return Discovery.GetVsAppDataPath(spec, myVsVersion2, myVsRootSuffix);
        }

        /// <summary>
        /// Joins the registry root and the subkey with exactly one backslash when at most one
        /// leading backslash is present. Root "Software\X\10.0" with subkey "\Editors" or "Editors"
        /// gives "Software\X\10.0\Editors". Only one leading backslash is stripped.
        /// </summary>
        string IVsEnvironmentInformation.GetVsRegistryKey(string sSubkey)
        {
            StringBuilder retval = new StringBuilder();
            retval.Append(myLocalRegistryRoot);
            if (!myLocalRegistryRoot.EndsWith("\\", StringComparison.Ordinal))
                retval.Append('\\');

            retval.Append(sSubkey.StartsWith(@"\") ? sSubkey.Substring(1) : sSubkey);
            return retval.ToString();
        }

        [NotNull]
        public FileSystemPath GetVsInstallDirFromRegistry()
        {
            return Discovery.GetVsInstallDirFromRegistry(myLocalRegistryRoot);
        }

        public static partial class Discovery
        {
            /// <summary>
            /// The path of the IDE's environment DLL (msenv.dll) as loaded into this process.
            /// </summary>
            [NotNull]
            public static FileSystemPath GetMsEnvDllPath()
            {
                // Takes the first loaded module whose name matches case-insensitively. If none
                // matches, this throws instead of returning null.
                foreach (System.Diagnostics.ProcessModule module in System.Diagnostics.Process.GetCurrentProcess().Modules)
                    if (string.Equals(module.ModuleName, "msenv.dll", StringComparison.OrdinalIgnoreCase))
                        return new FileSystemPath(module.FileName);
                throw new InvalidOperationException("The IDE's environment DLL msenv.dll is not loaded into this process.");
            }

            [CanBeNull]
            public static Version TryGetVsVersionFromDllVersion()
            {
                // Returns null when msenv.dll is absent or its version info cannot be read. The
                // exception is logged, not rethrown.
                Version version = null;
                try
                {
                    version = VersionDll.Helpers.GetFileVersionInfo(GetMsEnvDllPath().FullPath).FileVersion;
                }
                catch (Exception e)
                {
                    Logger.LogException("Could not get the full VS version.", e);
                }
                return version;
            }

            /// <summary>
            /// The version the IDE's shell gives (VSSPROPID_ReleaseVersion), read when the host starts; taken before the
            /// file version of msenv.dll, which a host without that DLL in its process (a stand-in) cannot give.
            /// </summary>
            [CanBeNull] public static Version VsVersionFromShell;

            [NotNull]
            public static Version GetVsVersion4()
            {
                // A value set in VsVersionFromShell takes precedence, and the DLL is consulted
                // only when it is null. The shell value must therefore be assigned before this
                // runs for it to have any effect.
                var dllVersion = VsVersionFromShell ?? TryGetVsVersionFromDllVersion();
                if (dllVersion != null)
                    return dllVersion;

                throw new InvalidOperationException("The Visual Studio version is unknown.");
            }

            [NotNull]
            public static string GetVsRootSuffix([NotNull] Version vsVersion, [NotNull] ILocalRegistry2 localRegistry2)
            {
                if (vsVersion == null) throw new ArgumentNullException("vsVersion");
                if (localRegistry2 == null) throw new ArgumentNullException("localRegistry2");

                string vsHive = GetVsHive(localRegistry2);

                // ToString(2) of 10.0.x.y is "10.0". A hive of "10.0Exp" then yields "Exp", and a
                // hive of "10.0" yields an empty suffix.
                string vsMajorMinor = vsVersion.ToString(2);
                if (!vsHive.StartsWith(vsMajorMinor))
                {
                    // A hive that does not start with the version is logged and treated as having
                    // no suffix, instead of failing.
                    InvalidOperationException e = new InvalidOperationException("The VS Hive does not start with the first two components of the VS Version.");
                    Logger.LogException(e);

                    return "";
                }

                return vsHive.Substring(vsMajorMinor.Length);
            }

            [NotNull]
            public static string GetVsHive([NotNull] ILocalRegistry2 lreg)
            {
                if (lreg == null)
                    throw new ArgumentNullException("lreg");

                string localRegistryRoot = lreg.GetLocalRegistryRoot();
                // LastIndexOf returns -1 when there is no backslash, so the whole root is
                // returned. "Software\Microsoft\VisualStudio\10.0Exp" gives "10.0Exp".
                return localRegistryRoot.Substring(localRegistryRoot.LastIndexOf(@"\") + 1);
            }

            [CanBeNull]
            public static FileSystemPath GetDevEnvDir([NotNull] ILocalRegistry2 lreg)
            {
                if (lreg == null)
                    throw new ArgumentNullException("lreg");

                // Read errors are only logged, and an empty or missing value falls through to the
                // msenv.dll folder and then to the current directory. Because of that chain, this
                // method does not return null.
                var sDevEnvDirLocation = RegistryEx.InProcessSpecific(Registry.LocalMachine)
                    .GetStringValue(lreg.GetLocalRegistryRoot(), "InstallDir", OnError.LogExceptionSilently);
                if (!StringUtil.IsEmpty(sDevEnvDirLocation))
                    return new FileSystemPath(sDevEnvDirLocation);

                try
                {
                    return GetMsEnvDllPath().Directory;
                }
                catch (Exception e)
                {
                    Logger.LogException(e);

                    return FileSystemUtil.GetCurrentDirectory();
                }
            }

            public static string GetVisualStudioRegistryPath([NotNull] string sVsHive)
            {
                if (sVsHive == null) throw new ArgumentNullException("sVsHive");

                // An empty hive is rejected so the path never ends in a bare backslash. Hive
                // "10.0" gives "Software\Microsoft\VisualStudio\10.0".
                if (sVsHive.Length == 0)
                    throw new InvalidOperationException(string.Format("The Visual Studio Hive must not be empty."));

                return VisualStudioRegistryPathNoHive + @"\" + sVsHive;
            }

            public static readonly string VisualStudioRegistryPathNoHive = @"Software\Microsoft\VisualStudio";

            [NotNull]
            public static FileSystemPath GetVsAppDataPath(
                Environment.SpecialFolder spec, [NotNull] Version versionVs, [NotNull] string sVsRootSuffix)
            {
                if (versionVs == null) throw new ArgumentNullException("versionVs");
                if (sVsRootSuffix == null) throw new ArgumentNullException("sVsRootSuffix");

                // For example, ApplicationData, version 10.0 and suffix "Exp" give
                // <AppData>\Microsoft\VisualStudio\10.0Exp. An empty suffix gives a folder named
                // just "10.0".
                return spec.ToFileSystemPath( )
                    .Combine(@"Microsoft")
                    .Combine(@"VisualStudio")
                    .Combine(versionVs.ToString(2) + sVsRootSuffix);
            }

            [NotNull]
            public static FileSystemPath GetVsInstallDirFromRegistry([NotNull] string sLocalRegistryRoot)
            {
                // Both null and empty roots raise ArgumentNullException. Registry read errors
                // propagate because of OnError.Throw, while a missing value becomes an
                // InvalidOperationException.
                if (StringUtil.IsEmpty(sLocalRegistryRoot))
                    throw new ArgumentNullException("sLocalRegistryRoot");

                var sVsInstallDirNonNormalized = RegistryEx.InProcessSpecific(Registry.LocalMachine)
                    .GetStringValue(sLocalRegistryRoot, "InstallDir", OnError.Throw);

                if (sVsInstallDirNonNormalized == null)
                    throw new InvalidOperationException("Could not get VS InstallDir under VS Registry root.");

                return new FileSystemPath(sVsInstallDirNonNormalized);
            }
        }
    }
}
