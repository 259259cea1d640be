/*
 * At shell startup, picks the version-specific TFS support assembly for the running Visual Studio
 * and passes it to the assembly manager. The constructor resolves the Visual Studio version first,
 * then asks GetAssemblyNames for names through LoadExtensionAssemblies. GetAssemblyNames loads
 * nothing unless CheckRuntimeInternal finds every Team Foundation assembly built for that version.
 * That check probes each assembly through nested locator objects and logs every result. A support
 * assembly that fails to load is logged and skipped rather than stopping startup.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using JetBrains.Application;
using JetBrains.SyneLio.Common;
using JetBrains.Util;

namespace JetBrains.SyneLio.VSTS.Loader {
  /// <summary>
  /// The attribute makes the shell create this class, so the version check and loading happen at
  /// shell startup.
  /// </summary>
  [ShellComponent]
  // we should need some shell component at least otherwise ReSharper shell will not load our assembly
  public class TFSExtensionLoader {
    private const string VS_VERSION_IS_NOT_SUPPORTED_TOKEN = "[TFSExtensionLoader] VS version is not supported";

    private const string SUFFIX_8 = ", Version=8.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
    private const string SUFFIX_9 = ", Version=9.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
    private const string SUFFIX_10 = ", Version=10.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";
    private const string SUFFIX_11 = ", Version=11.0.0.0, Culture=neutral, PublicKeyToken=b03f5f7f11d50a3a";

    private const string TFS_SUPPORT_ASSEMBLY_NAME_8_0 = "JetBrains.SyneLio.VSTS.8.0";
    private const string TFS_SUPPORT_ASSEMBLY_NAME_9_0 = "JetBrains.SyneLio.VSTS.9.0";
    private const string TFS_SUPPORT_ASSEMBLY_NAME_10_0 = "JetBrains.SyneLio.VSTS.10.0";
    private const string TFS_SUPPORT_ASSEMBLY_NAME_11_0 = "JetBrains.SyneLio.VSTS.11.0";

    // public key token for versioned assemblies should have the same value
    protected const string MICROSOFT_TEAMFOUNDATION_CLIENT = "Microsoft.TeamFoundation.Client";
    protected const string MICROSOFT_TEAMFOUNDATION_COMMON = "Microsoft.TeamFoundation.Common";
    protected const string MICROSOFT_TEAMFOUNDATION_VERSIONCONTROL_CLIENT = "Microsoft.TeamFoundation.VersionControl.Client";
    protected const string MICROSOFT_TEAMFOUNDATION_VERSIONCONTROL_COMMON = "Microsoft.TeamFoundation.VersionControl.Common";
    protected const string MICROSOFT_TEAMFOUNDATION_WORKITEMTRACKING_CLIENT = "Microsoft.TeamFoundation.WorkItemTracking.Client";

    private const string MICROSOFT_VS_TEAMFOUNDATION_VERSIONCONTROL = "Microsoft.VisualStudio.TeamFoundation.VersionControl";

    private readonly VsIntegrationHelper myVSIntegration;
    private readonly Version myVsVersion;

    /// <summary>
    /// The version must be stored before LoadExtensionAssemblies runs, because IsVsVersion reads
    /// it. Both calls are virtual and made from the constructor, so an override runs before any
    /// derived constructor body.
    /// </summary>
    public TFSExtensionLoader(AssemblyManager assemblyManager, VsIntegrationHelper vsIntegration) {
      myVSIntegration = vsIntegration;

      myVsVersion = ResolveVsVersion();
      assemblyManager.LoadAssemblies("TFSExtensionLoader", LoadExtensionAssemblies().AsArray());
    }

    protected virtual Version ResolveVsVersion() {
        return myVSIntegration.VsVersion2;
    }

    protected virtual IEnumerable<Assembly> LoadExtensionAssemblies() {
      return LoadAssembliesFromNames(GetAssemblyNames());
    }

    /// <summary>
    /// The set drops an Assembly returned twice. A name that throws is logged with the exception
    /// message and skipped, so the result can be empty.
    /// </summary>
    private static IEnumerable<Assembly> LoadAssembliesFromNames(IEnumerable<string> files) {
      HashSet<Assembly> loadedAssemblies = new HashSet<Assembly>();
      foreach (string assemblyName in files) {
        try {
          loadedAssemblies.Add(Assembly.Load(assemblyName));
        } catch (Exception e) {
          Logger.LogMessage("[TFSExtensionLoader] Failed to load assembly from name: {0}. {1}",
                            StringUtil.QuoteIfNeeded(assemblyName), e.Message);
        }
      }
      return loadedAssemblies;
    }

    /// <summary>
    /// Example: with version 10.0 and every required assembly found, the result is the single name
    /// ending in "10.0". If any required assembly is missing, the empty array is returned and
    /// nothing is loaded.
    /// </summary>
    protected virtual IEnumerable<string> GetAssemblyNames() {
      if (!CheckRuntimeInternal())
        return EmptyArray<string>.Instance;

      if (IsVsVersion(SupportedVsVersions.VS80)) {
        return new[] {TFS_SUPPORT_ASSEMBLY_NAME_8_0};
      } else if (IsVsVersion(SupportedVsVersions.VS90)) {
        return new[] { TFS_SUPPORT_ASSEMBLY_NAME_9_0 };
      } else if (IsVsVersion(SupportedVsVersions.VS10_0)) {
        return new[] { TFS_SUPPORT_ASSEMBLY_NAME_10_0 };
      } else if (IsVsVersion(SupportedVsVersions.VS11_0)) {
        return new[] { TFS_SUPPORT_ASSEMBLY_NAME_11_0 };
      } else {
        throw new NotSupportedException(VS_VERSION_IS_NOT_SUPPORTED_TOKEN);
      }
    }

    /// <summary>
    /// Each locator reports whether one prerequisite is present, and its ToString text is what
    /// CheckRuntimeInternal logs.
    /// </summary>
    abstract class AssemblyLocator {
      public abstract bool IsAssemblyFound();
    }

    class LocatedAssembly : AssemblyLocator {
      private readonly string myAssemblyName;

      public LocatedAssembly(string assemblyName) {
        myAssemblyName = assemblyName;
      }

      public override bool IsAssemblyFound() {
        try {
          // Any exception from Assembly.Load, such as a missing file or a version mismatch, is
          // caught and reported as not found.
          return Assembly.Load(myAssemblyName) != null;
        }
        catch {
          return false;
        }
      }

      public override string ToString() {
        return myAssemblyName;
      }
    }

    /// <summary>
    /// Added for an unrecognised version. It always reports false, so CheckRuntimeInternal fails
    /// for that version.
    /// </summary>
    class FailedToLocateAssembly : AssemblyLocator {
      public override bool IsAssemblyFound() {
        Logger.LogMessage(VS_VERSION_IS_NOT_SUPPORTED_TOKEN);
        return false;
      }

      public override string ToString() {
        return VS_VERSION_IS_NOT_SUPPORTED_TOKEN;
      }
    }

    IEnumerable<AssemblyLocator> RequiredAssemblies {
      get {
        var result = new List<AssemblyLocator>();

        // For an unrecognised version the suffix stays empty, so the short names are probed
        // without a version. The failing locator already makes the overall check false.
        string suffix = string.Empty;

        if (IsVsVersion(SupportedVsVersions.VS80)) {
          suffix = SUFFIX_8;
        } else if (IsVsVersion(SupportedVsVersions.VS90)) {
          suffix = SUFFIX_9;
        } else if (IsVsVersion(SupportedVsVersions.VS10_0)) {
          suffix = SUFFIX_10;
        } else if (IsVsVersion(SupportedVsVersions.VS11_0)) {
          suffix = SUFFIX_11;
        } else {
            result.Add(new FailedToLocateAssembly());
        }

        result.AddRange(
          GetRequiredAssembliesShortNames().SelectNotNull(assemblyShortName => new LocatedAssembly(assemblyShortName + suffix))
          );

        return result;
      }
    }

    /// <summary>
    /// Six short names. A derived class can override this to change which assemblies must be
    /// present before loading.
    /// </summary>
    protected virtual IEnumerable<string> GetRequiredAssembliesShortNames() {
      yield return MICROSOFT_TEAMFOUNDATION_CLIENT;
      yield return MICROSOFT_TEAMFOUNDATION_COMMON;
      yield return MICROSOFT_TEAMFOUNDATION_VERSIONCONTROL_CLIENT;
      yield return MICROSOFT_TEAMFOUNDATION_VERSIONCONTROL_COMMON;
      yield return MICROSOFT_TEAMFOUNDATION_WORKITEMTRACKING_CLIENT;
      yield return MICROSOFT_VS_TEAMFOUNDATION_VERSIONCONTROL;
    }

    /// <summary>
    /// Only major and minor are compared. Two versions that differ only in build or revision match.
    /// </summary>
    protected bool IsVsVersion(Version check) {
      return myVsVersion.Major == check.Major && myVsVersion.Minor == check.Minor;
    }

    protected bool CheckRuntimeInternal() {
      // to load valid assembly we need to check versions
      bool allFound = true;
      // The loop never stops early. Every locator is probed and logged, so the log lists every
      // missing assembly, and once any probe fails, &= keeps allFound false.
      foreach (var requiredAssembly in RequiredAssemblies) {
        var found = requiredAssembly.IsAssemblyFound();
        
        Logger.LogMessage("[TFSExtensionLoader] Assembly " + requiredAssembly + (found ? " was successfully found" : " was NOT found"));

        allFound &= found;

      }

      Logger.LogMessage((allFound ? "[TFSExtensionLoader] Everything was found; SyneLio.VSTS plug-in was loaded" : "[TFSExtensionLoader] Since some assemblies weren't found, installation of SyneLio.VSTS plug-in failed"));
                                                                                                                                                                  
      return allFound;
    }
  }
}
