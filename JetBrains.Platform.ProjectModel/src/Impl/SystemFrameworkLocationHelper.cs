/*
 * Finds installed .NET Framework, Windows, Compact Framework, Micro Framework and Silverlight SDKs
 * and platforms on Windows. It reads keys under the registry software key and keeps only entries
 * whose folders exist on disk. Each public query opens its keys inside a Lifetimes.Using scope,
 * walks versioned subkeys, and parses their names into Version objects; a null result from the
 * scope becomes an empty list. Extra assembly folders come from the default values of
 * AssemblyFoldersEx-style keys, read through two LoadAdditionalAssemblyFolders overloads.
 * Framework directory lookup first checks a setup install flag, then scans the InstallRoot
 * children for a version prefix and a probe file. No mutable state is kept, so each registry query
 * reads the registry again.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Impl.Sdk;
using JetBrains.Util;
using Microsoft.Win32;

namespace JetBrains.ProjectModel.impl
{
    public class SystemFrameworkLocationHelper : FrameworkDetectionHelperBase
    {
        /// <summary>
        /// Subkey names under the AssemblyFolders key that GetNetFrameworkGlobalAssemblyFolders
        /// skips, compared without regard to case; the 3.0 and 3.5 folders are resolved separately
        /// by GetNetFrameworkV3AssembliesPath.
        /// </summary>
        private static readonly string[] ourExcludedAssemblyFolders = new[]
        {
            "v3.0", "v3.5", "Microsoft .NET Framework 3.0 Reference Assemblies for Visual Studio", "Microsoft .NET Framework 3.5 Reference Assemblies"
        };

        [CanBeNull]
        public static Version ExtractSdkVersion([NotNull] string key)
        {
            // The key must be a "v", then major.minor, then only non-digits to the end. So "v7.0A"
            // gives 7.0 and "v8.1" gives 8.1, but "v10.0.1" fails because \D* cannot take the
            // later digits. ExplicitCapture keeps only the named group.
            var regexp = new Regex(@"^v(?<Version>\d+\.\d+)\D*$",
                RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Singleline);

            var match = regexp.Match(key);
            if (!match.Success) return null;

            // The Version constructor throws when a component exceeds int range, as in
            // "v99999999999.0", so parsing is wrapped in Logger.CatchSilent rather than called
            // directly.
            return Logger.CatchSilent(() => new Version(match.Groups["Version"].Value));
        }

        protected override IEnumerable<FileSystemPath> GetExtensionSdksFolders()
        {
            // Yields a single folder, "Microsoft SDKs" under the per-user local application data
            // folder.
            yield return Environment.SpecialFolder.LocalApplicationData.ToFileSystemPath().Combine(@"Microsoft SDKs");
        }

        public override IList<SdkInfo> GetWindowsSdk()
        {
            return
                Lifetimes.Using<IList<SdkInfo>>(lifetime =>
                {
                    // When the software key or the SDK hive is missing, the lambda returns null,
                    // and the trailing ?? turns that into an empty list for callers.
                    RegistryKey softwareKey = RegistryUtil.OpenSoftwareKey(lifetime);
                    if (softwareKey == null)
                        return null;

                    RegistryKey hive = softwareKey.OpenSubKey(lifetime, @"Microsoft\Microsoft SDKs\Windows");
                    if (hive == null)
                        return null;

                    var list = new List<SdkInfo>();

                    foreach (string windowsSdkVersion in hive.GetSubKeyNames())
                    {
                        // Subkeys whose names do not match ExtractSdkVersion's pattern are
                        // skipped, so a key such as "Windows" or "v10.0.1" never yields an
                        // SdkInfo.
                        Version version = ExtractSdkVersion(windowsSdkVersion);
                        if (version == null) continue;

                        var sdkKey = hive.OpenSubKey(lifetime, windowsSdkVersion);
                        if (sdkKey == null) continue;

                        // InstallationFolder is read with "as string", so a missing or non-string
                        // value reaches TryParse as null, and the entry is skipped when the parsed
                        // path is empty.
                        FileSystemPath folder = FileSystemPath.TryParse(sdkKey.GetValue("InstallationFolder") as string);
                        if (folder.IsEmpty) continue;

                        // The raw subkey name, such as "v7.0A", is passed as the version label,
                        // not the parsed Version.
                        var extensionSdks = GetExtensionSdks(folder, "Windows", windowsSdkVersion);
                        // An SDK is kept when it has at least one extension SDK or a Bin
                        // subfolder. A registered folder with neither is treated as not installed.
                        if (!extensionSdks.IsEmpty() || folder.Combine("Bin").ExistsDirectory)
                            list.Add(new SdkInfo(SdkIdentifier.WindowsSdk, version, folder, extensionSdks));
                    }
                    return list;
                }) ?? EmptyList<SdkInfo>.InstanceList;
        }

        public override IList<SdkInfo> GetDotNetSdk()
        {
            // Only these two SDK versions are probed. Each maps to a value name such as
            // "SDKInstallRootv2.0" on the .NETFramework key, not to a subkey.
            Version[] knownSdkVersions = new[] { new Version(1, 1), new Version(2, 0) };
            return
                Lifetimes.Using<IList<SdkInfo>>(lifetime =>
                {
                    RegistryKey softwareKey = RegistryUtil.OpenSoftwareKey(lifetime);
                    if (softwareKey == null)
                        return null;

                    RegistryKey hive = softwareKey.OpenSubKey(lifetime, @"Microsoft\.NETFramework");
                    if (hive == null)
                        return null;

                    var list = new List<SdkInfo>();
                    foreach (Version version in knownSdkVersions)
                    {
                        string installRootValueName = string.Format("SDKInstallRootv{0}.{1}", version.Major, version.Minor);
                        FileSystemPath folder = FileSystemPath.TryParse(hive.GetValue(installRootValueName) as string);
                        // Only folders that exist are reported. A missing value or a stale path
                        // drops that version, and no extension SDKs are attached.
                        if (folder.ExistsDirectory)
                            list.Add(new SdkInfo(SdkIdentifier.DotNetSdk, version, folder, null));
                    }
                    return list;
                }) ?? EmptyList<SdkInfo>.InstanceList;
        }

        public override IList<LightPlatformDefinition> GetMicroFrameworkPlatforms()
        {
            return
                Lifetimes.Using<IList<LightPlatformDefinition>>(lifetime =>
                {
                    RegistryKey softwareKey = RegistryUtil.OpenSoftwareKey(lifetime);
                    if (softwareKey == null)
                        return null;

                    RegistryKey hive = softwareKey.OpenSubKey(lifetime, @"Microsoft\.NETMicroFramework");
                    if (hive == null)
                        return null;

                    var list = new List<LightPlatformDefinition>();
                    foreach (string s in hive.GetSubKeyNames())
                    {
                        // Micro Framework subkeys must parse as an exact version through
                        // ExtractExactVersion; other names are ignored.
                        var version = FrameworkDetectionUtils.ExtractExactVersion(s);
                        if (version == null)
                            continue;

                        RegistryKey subHive = hive.OpenSubKey(lifetime, s);
                        if (subHive == null)
                            continue;

                        RegistryKey assemblyFolderKey = subHive.OpenSubKey(lifetime, "AssemblyFolder");
                        if (assemblyFolderKey == null)
                            continue;

                        // The root folder is the default (unnamed) value of the AssemblyFolder
                        // subkey. It must exist on disk, or the whole version is skipped even if
                        // AssemblyFoldersEx lists folders.
                        FileSystemPath root = FileSystemPath.TryParse(assemblyFolderKey.GetValue("") as string);
                        if (!root.ExistsDirectory)
                            continue;

                        var folders = new List<FileSystemPath>();
                        RegistryKey assemblyFolderExKey = subHive.OpenSubKey(lifetime, "AssemblyFoldersEx");
                        // AssemblyFoldersEx is optional here. Without it the platform is still
                        // added, with an empty extra-folder list.
                        if (assemblyFolderExKey != null)
                            folders.AddRange(LoadAdditionalAssemblyFolders(assemblyFolderExKey));

                        PlatformID platformID = new PlatformID(FrameworkIdentifier.NetMicroFramework, version, ProfileIdentifier.Default);
                        list.Add(new LightPlatformDefinition(platformID, root, folders));
                    }
                    return list;
                }) ?? EmptyList<LightPlatformDefinition>.InstanceList;
        }

        public override IList<LightPlatformDefinition> GetCompactPlatforms()
        {
            // The three Compact Framework device flavours. Each version subkey is probed for a
            // child key named after each flavour's string form.
            var flavours = new[]
            {
                FrameworkIdentifier.PocketPC, FrameworkIdentifier.Smartphone, FrameworkIdentifier.WindowsCE
            };
            return
                Lifetimes.Using<IList<LightPlatformDefinition>>(lifetime =>
                {
                    RegistryKey softwareKey = RegistryUtil.OpenSoftwareKey(lifetime);
                    if (softwareKey == null)
                        return null;

                    RegistryKey hive = softwareKey.OpenSubKey(lifetime, @"Microsoft\.NETCompactFramework");
                    if (hive == null)
                        return null;

                    var list = new List<LightPlatformDefinition>();
                    foreach (string s in hive.GetSubKeyNames())
                    {
                        var version = FrameworkDetectionUtils.ExtractMajorMinorVersion(s);
                        if (version == null)
                            continue;

                        RegistryKey subHive = hive.OpenSubKey(lifetime, s);
                        if (subHive == null)
                            continue;

                        // One version subkey can produce up to two definitions per flavour: the
                        // flavour itself and a "-Designer" variant.
                        foreach (FrameworkIdentifier flavour in flavours)
                        {
                            // This child key is opened by name alone, so it is not tied to the
                            // lifetime the way the other keys here are.
                            RegistryKey compactKey = subHive.OpenSubKey(flavour.ToString());
                            if (compactKey == null)
                                continue;

                            var folderKey = compactKey.OpenSubKey(lifetime, "AssemblyFoldersEx");
                            if (folderKey == null)
                                continue;

                            // For Compact platforms, the AssemblyFoldersEx key's own default value
                            // is the root folder. LoadAdditionalAssemblyFolders below also reads
                            // that same default value, so the root folder appears in the
                            // extra-folder list as well.
                            FileSystemPath rootFolder = FileSystemPath.TryParse(folderKey.GetValue("") as string);
                            if (!rootFolder.ExistsDirectory)
                                continue;

                            var folders = LoadAdditionalAssemblyFolders(folderKey);
                            PlatformID platformID = new PlatformID(flavour, version, ProfileIdentifier.Default);
                            list.Add(new LightPlatformDefinition(platformID, rootFolder, folders));

                            // A Designer subfolder under the root adds a second platform. Its
                            // identifier is the flavour name with "-Designer" appended, for
                            // example a PocketPC flavour gives "PocketPC-Designer". It shares the
                            // same version and extra folders.
                            FileSystemPath designerFolder = rootFolder.Combine("Designer");
                            if (designerFolder.ExistsDirectory)
                            {
                                PlatformID designerID = new PlatformID(new FrameworkIdentifier(flavour + "-Designer"), version, ProfileIdentifier.Default);
                                list.Add(new LightPlatformDefinition(designerID, designerFolder, folders));
                            }
                        }
                    }
                    return list;
                }) ?? EmptyList<LightPlatformDefinition>.InstanceList;
        }

        public override IList<LightPlatformDefinition> GetSilverlightPlatforms()
        {
            return
                Lifetimes.Using<IList<LightPlatformDefinition>>(lifetime =>
                {
                    RegistryKey softwareKey = RegistryUtil.OpenSoftwareKey(lifetime);
                    if (softwareKey == null)
                        return null;

                    RegistryKey hive = softwareKey.OpenSubKey(lifetime, @"Microsoft\Microsoft SDKs\Silverlight");
                    // Returning the empty list here and returning null elsewhere give callers the
                    // same result, because the outer ?? maps null to an empty list too.
                    if (hive == null)
                        return EmptyList<LightPlatformDefinition>.InstanceList;

                    var list = new List<LightPlatformDefinition>();
                    foreach (string s in hive.GetSubKeyNames())
                    {
                        var version = FrameworkDetectionUtils.ExtractExactVersion(s);
                        if (version == null)
                            continue;

                        RegistryKey subHive = hive.OpenSubKey(lifetime, s);
                        if (subHive == null)
                            continue;

                        RegistryKey referenceAssembliesKey = subHive.OpenSubKey(lifetime, "ReferenceAssemblies");
                        if (referenceAssembliesKey == null)
                            continue;

                        // The runtime assemblies folder comes from the SLRuntimeInstallPath value
                        // of the ReferenceAssemblies subkey. A version is skipped when this path
                        // does not exist.
                        FileSystemPath assembliesFolder =
                            FileSystemPath.TryParse(referenceAssembliesKey.GetValue("SLRuntimeInstallPath") as string);
                        if (!assembliesFolder.ExistsDirectory)
                            continue;

                        RegistryKey assemblyFolderKey = subHive.OpenSubKey(lifetime, "AssemblyFoldersEx");
                        IList<FileSystemPath> additionalFolders =
                            assemblyFolderKey != null
                                ? LoadAdditionalAssemblyFolders(assemblyFolderKey)
                                : EmptyList<FileSystemPath>.InstanceList;

                        PlatformID platformID = new PlatformID(FrameworkIdentifier.Silverlight, version, ProfileIdentifier.Default);
                        list.Add(new LightPlatformDefinition(platformID, assembliesFolder, additionalFolders.ToArray()));

                        // Each child of the Profile folder that holds its own mscorlib.dll becomes
                        // a separate profiled platform, named after the folder. For example,
                        // Profile\Phone with mscorlib.dll yields a Silverlight platform with
                        // profile "Phone". Children without mscorlib.dll are ignored.
                        var profilesFolder = assembliesFolder.Combine("Profile");
                        if (profilesFolder.ExistsDirectory)
                        {
                            foreach (var child in profilesFolder.GetChildDirectories())
                            {
                                if (child.Combine("mscorlib.dll").ExistsFile)
                                {
                                    PlatformID profileId = new
                                        PlatformID(FrameworkIdentifier.Silverlight, version,
                                            new ProfileIdentifier(child.Name));
                                    list.Add(new LightPlatformDefinition(profileId, child,
                                        additionalFolders.ToArray()));
                                }
                            }
                        }
                    }
                    return list;
                }) ?? EmptyList<LightPlatformDefinition>.InstanceList;
        }

        [CanBeNull]
        public override FileSystemPath GetNetFrameworkReferenceAssembliesPath()
        {
            // The root may be FileSystemPath.Empty when the Microsoft\Framework folder is absent,
            // so callers get null unless the combined folder exists on disk.
            FileSystemPath referenceAssembliesDirectory =
                GetMicrosoftReferenceAssembliesRoot().Combine(".NETFramework");

            return referenceAssembliesDirectory.ExistsDirectory ? referenceAssembliesDirectory : null;
        }

        [CanBeNull]
        public override FileSystemPath GetNetCoreFrameworkReferenceAssembliesPath()
        {
            // Same lookup as the .NETFramework folder, under the ".NETCore" child of the reference
            // assemblies root.
            FileSystemPath referenceAssembliesDirectory = GetMicrosoftReferenceAssembliesRoot().Combine(".NETCore");

            return referenceAssembliesDirectory.ExistsDirectory ? referenceAssembliesDirectory : null;
        }

        [NotNull]
        public override FileSystemPath GetWindows8PlatfromSdkFolder()
        {
            // The folder is built without checking that it exists, so a caller must test it before
            // use.
            return GetProgramFiles86().Combine("Windows Kits").Combine("8.0");
        }

        [NotNull]
        private FileSystemPath GetProgramFiles86()
        {
            // On 64-bit Windows, the ProgramFiles(x86) environment variable points at the 32-bit
            // program folder. When it is unset, as on 32-bit Windows, the plain Program Files
            // folder is used.
            FileSystemPath programFiles86 = FileSystemPath.TryParse(Environment.GetEnvironmentVariable("ProgramFiles(x86)"));
            if (programFiles86.IsEmpty)
                programFiles86 = Environment.SpecialFolder.ProgramFiles.ToFileSystemPath();
            return programFiles86;
        }

        private bool CheckForFrameworkInstallation(string registryEntryToCheckInstall, string registryValueToCheckInstall)
        {
            // Compares the value's text form with "1". A DWORD value of 1 converts to "1" through
            // ToString, while a missing key or value gives null and counts as not installed.
            return FindRegistryValueUnderKey(registryEntryToCheckInstall, registryValueToCheckInstall) == "1";
        }

        /// <summary>
        /// Only minor versions 0 and 5 are recognised. Any other minor version returns null without
        /// touching the registry.
        /// </summary>
        public override FileSystemPath GetNetFrameworkV3AssembliesPath(int minorVersion)
        {
            if (minorVersion == 0)
            {
                // The "All Assemblies In" value of the version's AssemblyFolders subkey takes
                // priority. When it is missing, the "v3.0" folder under the reference assemblies
                // root is used, and that fallback is null when the folder does not exist.
                FileSystemPath path =
                    FileSystemPath.TryParse(
                        FindRegistryValueUnderKey(@"Microsoft\.NETFramework\AssemblyFolders\v3.0", "All Assemblies In"));

                return path.IsEmpty ? GenerateReferenceAssemblyDirectory("v3.0") : path;
            }

            if (minorVersion == 5)
            {
                FileSystemPath path =
                    FileSystemPath.TryParse(
                        FindRegistryValueUnderKey(@"Microsoft\.NETFramework\AssemblyFolders\v3.5", "All Assemblies In"));

                return path.IsEmpty ? GenerateReferenceAssemblyDirectory("v3.5") : path;
            }

            return null;
        }


        [NotNull]
        private IList<FileSystemPath> LoadAdditionalAssemblyFolders([NotNull] string assemblyFoldersKeyPath, [CanBeNull] string[] excludedKeys = null)
        {
            // Resolves a path relative to the software key and hands the opened key to the
            // RegistryKey overload. A missing software key or subkey yields an empty array rather
            // than null.
            return Lifetimes.Using<IList<FileSystemPath>>(lifetime =>
            {
                RegistryKey softwareKey = RegistryUtil.OpenSoftwareKey(lifetime);
                if (softwareKey == null)
                    return EmptyArray<FileSystemPath>.Instance;

                var assemblyFoldersKey = softwareKey.OpenSubKey(assemblyFoldersKeyPath);
                if (assemblyFoldersKey == null)
                    return EmptyArray<FileSystemPath>.Instance;
                // The key opened here is disposed by the using block, because this OpenSubKey
                // overload is not given the lifetime.
                using (assemblyFoldersKey)
                    return LoadAdditionalAssemblyFolders(assemblyFoldersKey, excludedKeys);
            });
        }

        /// <summary>
        /// Collects each subkey's default value as a folder, then the key's own default value last.
        /// Only folders that exist on disk are added. For example, subkeys A and B plus a default
        /// value on the parent give the order A, B, parent.
        /// </summary>
        [NotNull]
        private static IList<FileSystemPath> LoadAdditionalAssemblyFolders([NotNull] RegistryKey assemblyFoldersKey, [CanBeNull] string[] excludedKeys = null)
        {
            List<FileSystemPath> folders = new List<FileSystemPath>();
            // An IOException during enumeration is logged and swallowed. Any folders found before
            // the failure are still returned, so the result may be partial but is never null.
            try
            {
                foreach (var subKeyName in assemblyFoldersKey.GetSubKeyNames())
                {
                    // Exclusions match whole subkey names without regard to case; for example,
                    // "V3.5" is skipped just like "v3.5".
                    if (excludedKeys != null && excludedKeys.Any(excludedKey => string.Equals(excludedKey, subKeyName, StringComparison.InvariantCultureIgnoreCase)))
                        continue;

                    // Each subkey is opened and disposed within one iteration, so no handle
                    // outlives its loop step.
                    using (RegistryKey assemblyFolderKey = assemblyFoldersKey.OpenSubKey(subKeyName))
                        LoadRegistryKey(assemblyFolderKey, folders);
                }

                LoadRegistryKey(assemblyFoldersKey, folders);
            }
            catch (IOException e)
            {
                Logger.LogExceptionSilently(e);
            }

            return folders;
        }

        private static void LoadRegistryKey(RegistryKey assemblyFolderKey, ICollection<FileSystemPath> folders)
        {
            // GetValue(null) reads the key's default (unnamed) value. When it is absent the key
            // adds nothing, and the directory check filters out stale paths.
            string rawPath = (string) assemblyFolderKey.GetValue(null);
            if (rawPath == null)
                return;

            var path = FileSystemPath.TryParse(rawPath);
            if (path.ExistsDirectory)
                folders.Add(path);
        }


        public override FileSystemPath[] GetNetFrameworkGlobalAssemblyFolders()
        {
            // Reads the machine-wide AssemblyFolders key, skipping the entries in
            // ourExcludedAssemblyFolders.
            var assemblyFolders = LoadAdditionalAssemblyFolders(@"Microsoft\.NETFramework\AssemblyFolders", ourExcludedAssemblyFolders);
            return assemblyFolders.ToArray();
        }

        public override FileSystemPath[] GetNetFrameworkAssemblyFolders(Version version)
        {
            // Only the major and minor parts of the requested version are compared. For example, a
            // request for 4.0.30319 matches any subkey that ExtractMajorMinorVersion reads as 4.0.
            return Lifetimes.Using<IList<FileSystemPath>>(lifetime =>
            {
                RegistryKey softwareKey = RegistryUtil.OpenSoftwareKey(lifetime);
                if (softwareKey == null)
                    return EmptyArray<FileSystemPath>.Instance;

                RegistryKey fxKey = softwareKey.OpenSubKey(lifetime,@"Microsoft\.NETFramework");
                if (fxKey == null)
                    return EmptyArray<FileSystemPath>.Instance;

                foreach (string name in fxKey.GetSubKeyNames())
                {
                    Version v = FrameworkDetectionUtils.ExtractMajorMinorVersion(name);
                    if (v != null && v.Major == version.Major && v.Minor == version.Minor)
                    {
                        // Returns from the first matching subkey that opens. If no matching subkey
                        // opens, the loop keeps looking, and finally returns an empty array.
                        RegistryKey fxNumberedKey = fxKey.OpenSubKey(lifetime, name);
                        if (fxNumberedKey != null)
                        {
                            // A matching framework key without AssemblyFoldersEx gives an empty
                            // array, not a fallback to another matching key.
                            RegistryKey exFoldersKey = fxNumberedKey.OpenSubKey("AssemblyFoldersEx");
                            return exFoldersKey != null ? LoadAdditionalAssemblyFolders(exFoldersKey) : EmptyArray<FileSystemPath>.Instance;
                        }
                    }
                }

                return EmptyArray<FileSystemPath>.Instance;
            }).ToArray();
        }

        private FileSystemPath GetPathToDotNetFrameworkV11()
        {
            // Each per-version lookup needs two things: the setup key's install flag set to "1",
            // and a folder under InstallRoot with the version prefix that holds the probe file.
            if (!CheckForFrameworkInstallation(@"Microsoft\NET Framework Setup\NDP\v1.1.4322", "Install"))
                return null;

            return FindDotNetFrameworkPath("v1.1", "mscorlib.dll");
        }

        private FileSystemPath GetPathToDotNetFrameworkV10()
        {
            if (!CheckForFrameworkInstallation(@"Microsoft\NET Framework Setup\NDP\v1.0.3705", "Install"))
                return null;

            return FindDotNetFrameworkPath("v1.0", "mscorlib.dll");
        }

        private FileSystemPath GetPathToDotNetFrameworkV20()
        {
            if (!CheckForFrameworkInstallation(@"Microsoft\NET Framework Setup\NDP\v2.0.50727", "Install"))
                return null;

            return FindDotNetFrameworkPath("v2.0", "msbuild.exe");
        }

        private FileSystemPath GetPathToDotNetFrameworkV30()
        {
            if (!CheckForFrameworkInstallation(@"Microsoft\NET Framework Setup\NDP\v3.0\Setup", "InstallSuccess"))
                return null;

            // For 3.0 the probe file sits in a nested Windows Communication Foundation folder, so
            // a bare v3.0 folder without it does not count.
            return FindDotNetFrameworkPath("v3.0", @"Windows Communication Foundation\System.ServiceModel.dll");
        }

        private FileSystemPath GetPathToDotNetFrameworkV35()
        {
            if (!CheckForFrameworkInstallation(@"Microsoft\NET Framework Setup\NDP\v3.5", "Install"))
                return null;

            return FindDotNetFrameworkPath("v3.5", "msbuild.exe");
        }

        private FileSystemPath GetPathToDotNetFrameworkV40()
        {
            if (!CheckForFrameworkInstallation(@"Microsoft\NET Framework Setup\NDP\v4\Full", "Install"))
                return null;

            return FindDotNetFrameworkPath("v4.0", "msbuild.exe");
        }

        private FileSystemPath GetPathToDotNetFrameworkV45()
        {
            // Version 4.5 has no separate setup key, so it is detected through the v4 Full key
            // plus its Version string.
            if (!CheckForFrameworkInstallation(@"Microsoft\NET Framework Setup\NDP\v4\Full", "Install"))
                return null;

            // The ?? "" keeps StartsWith from running on null when the Version value is missing.
            // The trailing dot matters: "4.5.50709" passes, but "4.5" and "4.0.30319" do not.
            string fxVersionStr = FindRegistryValueUnderKey(@"Microsoft\NET Framework Setup\NDP\v4\Full", "Version") ?? "";
            if (!fxVersionStr.StartsWith("4.5.", StringComparison.Ordinal))
                return null;

            // 4.5 installs into the v4.0 folder, so the lookup uses the v4.0 prefix and probes for
            // mscorlib.dll.
            return FindDotNetFrameworkPath("v4.0", "mscorlib.dll");
        }


        public override FileSystemPath GetNetFrameworkDirectory(Version version)
        {
            // Only the major and minor parts select the branch. For example, Version(4, 5, 1)
            // becomes "4.5", and the build and revision are ignored.
            var versionString = string.Format("{0}.{1}", version.Major, version.Minor);

            switch (versionString)
            {
                case "1.0":
                    return GetPathToDotNetFrameworkV10();
                case "1.1":
                    return GetPathToDotNetFrameworkV11();
                case "2.0":
                    return GetPathToDotNetFrameworkV20();
                case "3.0":
                    return GetPathToDotNetFrameworkV30();
                case "3.5":
                    return GetPathToDotNetFrameworkV35();
                case "4.0":
                    return GetPathToDotNetFrameworkV40();
                case "4.5":
                    return GetPathToDotNetFrameworkV45();
            }

            // Any other major.minor pair, such as 4.6 or 0.0, is logged as an error and returns
            // null.
            Logger.LogError("Unsupported FrameworkVersion {0}", version);
            return null;
        }

        public override Version[] EnumerateInstalledNetFrameworks()
        {
            return Lifetimes.Using(lifetime =>
            {
                // Each subkey name under NDP that ExtractMajorMinorVersion can parse adds a
                // version. The HashSet stores a version only once, even if several keys parse to
                // the same major.minor.
                RegistryKey dotNetFrameworkSetupKey = RegistryUtil.OpenSoftwareKey(lifetime).OpenSubKey(lifetime, @"Microsoft\NET Framework Setup\NDP");
                if (dotNetFrameworkSetupKey == null)
                    return EmptyArray<Version>.Instance;

                HashSet<Version> versions = new HashSet<Version>();
                foreach (string key in dotNetFrameworkSetupKey.GetSubKeyNames())
                {
                    Version rawVersion = FrameworkDetectionUtils.ExtractMajorMinorVersion(key);
                    if (rawVersion != null)
                        versions.Add(rawVersion);
                }
                
                // 4.5 cannot appear from key names alone because it lives under v4, so it is added
                // only when GetNetFrameworkDirectory finds its folder.
                var rawVersionV4_5 = new Version(4, 5);
                if (! GetNetFrameworkDirectory(rawVersionV4_5).IsNullOrEmpty())
                    versions.Add(rawVersionV4_5);
                
                return versions.ToArray();
            });
        }


        public override ICollection<FileSystemPath> GetSdkInstallationFolders()
        {
            // Always returns the same empty list; nothing is read from the registry or disk.
            return EmptyList<FileSystemPath>.InstanceList;
        }


        public override event Action DetectionDataChanged;

        private FileSystemPath FindDotNetFrameworkPath([NotNull] string prefix, [CanBeNull] string requiredFile = null)
        {
            return Lifetimes.Using(lifetime =>
            {
                RegistryKey softwareKey = RegistryUtil.OpenSoftwareKey(lifetime);
                if (softwareKey == null)
                    return null;

                RegistryKey fxKey = softwareKey.OpenSubKey(lifetime, @"Microsoft\.NETFramework");
                if (fxKey == null)
                    return null;

                // InstallRoot on the .NETFramework key is the parent of the per-version framework
                // folders. A missing value or a path that does not exist ends the search with
                // null.
                FileSystemPath fxRoot = FileSystemPath.TryParse(fxKey.GetValue("InstallRoot") as string);
                if (!fxRoot.ExistsDirectory)
                    return null;

                // Returns the first child whose name starts with the prefix, ignoring case, and
                // that contains requiredFile if one is given. For example, prefix "v2.0" matches
                // "v2.0.50727". When several folders match, the one returned depends on the order
                // GetChildDirectories gives.
                foreach (FileSystemPath child in fxRoot.GetChildDirectories())
                {
                    if (child.Name.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                    {
                        if (string.IsNullOrEmpty(requiredFile) || child.Combine(requiredFile).ExistsFile)
                            return child;
                    }
                }

                return null;
            });
        }


        [NotNull]
        protected override FileSystemPath GetMicrosoftReferenceAssembliesRoot()
        {
            // Returns Empty, not null, when the Microsoft\Framework folder is absent. Callers that
            // combine onto this result still check that the combined folder exists.
            var referenceAssembliesDir = PlatformUtils.GetReferencedAssembliesDir();
            var microsoftReferenceAssembliesDir = referenceAssembliesDir.Combine(@"Microsoft\Framework");
            return microsoftReferenceAssembliesDir.ExistsDirectory ? microsoftReferenceAssembliesDir : FileSystemPath.Empty;
        }

        [CanBeNull]
        private FileSystemPath GenerateReferenceAssemblyDirectory([NotNull] string versionPrefix)
        {
            // The version prefix is a folder name such as "v3.5" under the reference assemblies
            // root. The result is null unless that folder exists.
            FileSystemPath directory = GetMicrosoftReferenceAssembliesRoot().Combine(versionPrefix);

            return directory.ExistsDirectory ? directory : null;
        }

        [CanBeNull]
        private string FindRegistryValueUnderKey([NotNull] string registryBaseKeyName, [NotNull] string registryKeyName)
        {
            return Lifetimes.Using(
                lifetime =>
                {
                    RegistryKey softwareKey = RegistryUtil.OpenSoftwareKey(lifetime);
                    if (softwareKey == null)
                        return null;

                    // The base key is opened without the lifetime and disposed by the using block.
                    // Both a missing key and a missing value give null.
                    using (RegistryKey subKey = softwareKey.OpenSubKey(registryBaseKeyName))
                    {
                        if (subKey == null)
                            return null;

                        object result = subKey.GetValue(registryKeyName);
                        // Any value type is turned into text with ToString. A DWORD install flag
                        // becomes, for example, "1", which is what CheckForFrameworkInstallation
                        // compares against.
                        return result == null ? null : result.ToString();
                    }
                });
        }
    }
}
