using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.Application;
#region using
using JetBrains.DataFlow;
using JetBrains.Metadata.Reader.API;
using JetBrains.Metadata.Utils;
using JetBrains.Util;
using JetBrains.Util.Special;
#endregion
using Version = System.Version;

namespace JetBrains.ProjectModel.impl
{

  /// <summary>
  /// Result of reading an assembly's metadata in GetReferences: the names of the assemblies it
  /// references, plus the platform taken from its TargetFramework attribute when one could be
  /// parsed.
  /// </summary>
  internal class ReferencesAndTargetFramework
  {
    private readonly AssemblyNameInfo[] myReferencedAssemblyInfos;
    private readonly PlatformID myPlatformID;

    public ReferencesAndTargetFramework(AssemblyNameInfo[] referencedAssemblyInfos, [CanBeNull] PlatformID platformID)
    {
      myReferencedAssemblyInfos = referencedAssemblyInfos;
      myPlatformID = platformID;
    }

    /// <summary>
    /// Platform id, declared in [assembly: TargetFramework] attribute or <c>null</c> if attribute was not found.
    /// </summary>
    [CanBeNull]
    public PlatformID PlatformID
    {
      get { return myPlatformID; }
    }

    public AssemblyNameInfo[] ReferencedAssemblyInfos
    {
      get { return myReferencedAssemblyInfos; }
    }
  }


  [ShellComponent]
  public class PlatformManagerImpl : PlatformManager, IExternalSourcesDebugInfoProvider
  {
    /// <summary>
    /// Matched against the assembly version of EntityFramework in GetReferences to pick that
    /// assembly out for a fixed platform.
    /// </summary>
    private static readonly Version our50Version = new Version(5,0,0,0);

    private readonly IEnumerable<IPlatformsProvider> myProviders;
    /// <summary>
    /// Flattened list of every platform from every provider, rebuilt from myPlatformsByProvider
    /// after each change and read by the lookup methods.
    /// </summary>
    protected volatile IList<PlatformInfo> myAllPlatforms = new List<PlatformInfo>();
    private PlatformInfo myDefaultPlatformInfo;
    /// <summary>
    /// Platforms keyed by the provider that reported them. A provider whose GetPlatforms call gave
    /// null has no entry.
    /// </summary>
    protected volatile Dictionary<IPlatformsProvider, IList<PlatformInfo>> myPlatformsByProvider = new Dictionary<IPlatformsProvider, IList<PlatformInfo>>();
    /// <summary>
    /// Folder prefixes keyed by provider. Each prefix maps a folder to the platform that an
    /// assembly under that folder belongs to.
    /// </summary>
    protected volatile Dictionary<IPlatformsProvider, IDictionary<FileSystemPath, PlatformID>> myPlatformFoldersPrefixesByProvider = new Dictionary<IPlatformsProvider, IDictionary<FileSystemPath, PlatformID>>();

    /// <summary>
    /// All prefixes merged and sorted deepest path first, so the first match in
    /// GuessPlatformIdByPath is the most specific folder.
    /// </summary>
    protected volatile List<Pair<FileSystemPath, PlatformID>> myPlatformFoldersPrefixes = new List<Pair<FileSystemPath, PlatformID>>();

    public PlatformManagerImpl(Lifetime lifetime, IFrameworkDetectionHelper frameworkDetectionHelper, IViewable<IPlatformsProvider> providers)
      : base(frameworkDetectionHelper)
    {
      // The first callback runs for each provider that appears and the second for each that goes
      // away. Both end by rebuilding the flattened list and the prefix list, so lookups never see
      // a stale merge.
      providers.View(lifetime, provider =>
      {
        CollectPlatformsFromProvider(provider, myPlatformsByProvider, myPlatformFoldersPrefixesByProvider);
        CalcAllPlatforms();
        CalcPlatformFoldersPrefixes();
      }, provider =>
      {
        myPlatformsByProvider.Remove(provider);
        myPlatformFoldersPrefixesByProvider.Remove(provider);
        CalcAllPlatforms();
        CalcPlatformFoldersPrefixes();
      });

      // Kept as a live sequence so that ReloadPlatforms and GuessPlatformIdByCorlib walk whichever
      // providers exist at call time.
      myProviders = providers.ToLiveEnumerable(lifetime);
      // Subscribes for the lifetime and unsubscribes when it ends, so a change in detection data
      // re-queries every provider.
      lifetime.AddBracket(() => FrameworkDetectionHelper.DetectionDataChanged += ReloadPlatforms, () => FrameworkDetectionHelper.DetectionDataChanged -= ReloadPlatforms);
    }

    private void CalcPlatformFoldersPrefixes()
    {
      var list = new List<Pair<FileSystemPath, PlatformID>>();
      foreach (var dict in myPlatformFoldersPrefixesByProvider.Values)
        list.AddRange(dict.Select(kv => Pair.Of(kv.Key, kv.Value)));

      // Sorts deeper paths first, with ties broken by ordinal path text. For example, a prefix for
      // C:\A\B comes before one for C:\A, so an assembly in C:\A\B\x.dll takes the more specific
      // platform.
      list.Sort((a, b) => ComparePathsByDepth(a.First, b.First));
      myPlatformFoldersPrefixes = list;
    }

    private void CalcAllPlatforms()
    {
      myAllPlatforms = myPlatformsByProvider.Values.SelectMany(x => x).ToList();
      // The default platform is derived from the whole list, so it is recomputed whenever the list
      // changes.
      myDefaultPlatformInfo = DefaultPlatformUtil.GetDefaultPlatformInfo(myAllPlatforms);
    }

    private static void CollectPlatformsFromProvider(IPlatformsProvider provider, IDictionary<IPlatformsProvider, IList<PlatformInfo>> platformsByProvider, IDictionary<IPlatformsProvider, IDictionary<FileSystemPath, PlatformID>> prefixesByProvider)
    {
      // If GetPlatforms gives null, the provider is left out completely and its prefixes are not
      // requested.
      var platforms = Logger.Catch(() => provider.GetPlatforms());
      if (platforms == null)
        return;

      platformsByProvider[provider] = platforms;
      // Prefixes are requested only for platforms that were collected. A null result leaves the
      // provider with platforms but no prefixes.
      var platformFoldersPrefixes = Logger.Catch(() => provider.GetPlatformFoldersPrefixes(platforms));

      if (platformFoldersPrefixes != null)
        prefixesByProvider[provider] = platformFoldersPrefixes;
    }

    private void ReloadPlatforms()
    {
      // Builds fresh dictionaries and swaps them in afterwards instead of clearing the current
      // ones, so readers keep a complete set until the swap.
      var platformsByProvider = new Dictionary<IPlatformsProvider, IList<PlatformInfo>>();
      var prefixesByProvider = new Dictionary<IPlatformsProvider, IDictionary<FileSystemPath, PlatformID>>();
      foreach (var provider in myProviders)
        CollectPlatformsFromProvider(provider, platformsByProvider, prefixesByProvider);

      myPlatformsByProvider = platformsByProvider;
      myPlatformFoldersPrefixesByProvider = prefixesByProvider;

      // The prefix list is rebuilt here, so after a reload the path-based lookup uses the
      // prefixes reported by the providers just now.
      CalcPlatformFoldersPrefixes();
      myAllPlatforms = myPlatformsByProvider.Values.SelectMany(x => x).ToList();
      myDefaultPlatformInfo = DefaultPlatformUtil.GetDefaultPlatformInfo(myAllPlatforms);
    }

    public override FileSystemPath GacPath
    {
      get { return GacUtil.SystemGacPath.Value; }
    }

    public override FileSystemPath Gac40Path
    {
      get { return GacUtil.SystemGacPath40.Value; }
    }

    public override PlatformID GetRunTimePlatformId(PlatformID compileTimePlatformId)
    {
      // Looks for a registered platform with the same identifier and version but the Runtime
      // profile. For example, a 4.0 Client id maps to the 4.0 Runtime platform if one exists;
      // otherwise the input id is returned unchanged.
      return myAllPlatforms.Select(info => info.PlatformID)
        .FirstOrDefault(info => info.Identifier == compileTimePlatformId.Identifier
                        && info.Version == compileTimePlatformId.Version
                        && info.Profile == ProfileIdentifier.Runtime)
        .IfNull(() => compileTimePlatformId);
    }

    [CanBeNull]
    private static ReferencesAndTargetFramework GetReferences(FileSystemPath assemblyPath)
    {
      // The loader is given no search folders and reads only the one file. The loaded metadata is
      // used only inside the using block.
      using (var loader = new MetadataLoader(new FileSystemPath[0]))
      {
        IMetadataAssembly metadataAssembly = loader.TryLoadFrom(assemblyPath, JetFunc<AssemblyNameInfo>.False);
        if (metadataAssembly == null) return null;

        PlatformID targetFrameworkId = null;
        var assemblyNameInfo = metadataAssembly.AssemblyName;
        if (assemblyNameInfo != null && assemblyNameInfo.Name.Equals("EntityFramework") && assemblyNameInfo.Version.Equals(our50Version))
        {
          targetFrameworkId = PlatformID.CreateFromName(FrameworkIdentifier.NetFramework, new Version(4, 5));
        }
        else
        {
          IMetadataCustomAttribute attribute = metadataAssembly.GetCustomAttributes("System.Runtime.Versioning.TargetFrameworkAttribute").FirstOrDefault();
          if (attribute != null)
          {
            var arguments = attribute.ConstructorArguments;
            if (arguments.Length > 0)
            {
              // The attribute's first constructor argument is the framework name string. If it
              // cannot be parsed, TryCreate leaves the id null and detection falls through to
              // references.
              var frameworkDisplayName = arguments[0].Value as string;

              if (frameworkDisplayName != null)
                targetFrameworkId = PlatformID.TryCreate(frameworkDisplayName);
            }
          }
        }

        // The referenced names are copied into an array here, while the loader is still open.
        return new ReferencesAndTargetFramework(metadataAssembly.ReferencedAssembliesNames.ToArray(), targetFrameworkId);
      }
    }

    public override PlatformID GetAssemblyPlatformId(FileSystemPath assemblyPath)
    {
      try
      {
        // The path check comes first and needs no file access. The metadata read is done only when
        // no prefix matches.
        var platformId = GuessPlatformIdByPath(assemblyPath);
        if (platformId != null)
          return platformId;

        var referencesAndTargetFramework = GetReferences(assemblyPath);
        if (referencesAndTargetFramework == null)
          return GetDefaultPlatformInfo().PlatformID;

        platformId = referencesAndTargetFramework.PlatformID;
        if (platformId != null)
        {
          // The attribute's id is resolved through GetPlatformInfo, so the result is a registered
          // platform of equal or higher version. If none qualifies, detection moves on to the
          // references.
          var mentionedPlatformInfo = GetPlatformInfo(platformId);
          if (mentionedPlatformInfo != null)
            return mentionedPlatformInfo.PlatformID;
        }

        var referencedAssemblyInfos = referencesAndTargetFramework.ReferencedAssemblyInfos;
        var mscorlibAssemblyInfos = referencedAssemblyInfos.Where(IsCorLib).ToArray();
        var otherReferences = referencedAssemblyInfos.Where(x => !IsCorLib(x)).ToArray();
        // Each core library reference is offered to the providers together with all non-core
        // references. References that no provider recognises drop out.
        var candidates = mscorlibAssemblyInfos.SelectNotNull(cr => GuessPlatformIdByCorlib(cr, otherReferences)).ToArray();

        if (candidates.Length == 0)
          return GetDefaultPlatformInfo().PlatformID;

        if (candidates.Length == 1)
          return candidates.Single();

        // With several candidates, CompareIdCandidates puts the preferred one first.
        return candidates
          .OrderBy(JetFunc<PlatformID>.Identity, Comparer.Create<PlatformID>(CompareIdCandidates))
          .First();
      }
      catch (Exception exc)
      {
        // Any failure during detection is logged, and the default platform is returned instead of
        // propagating the error.
        Logger.LogException(exc);
        return GetDefaultPlatformInfo().PlatformID;
      }
    }

    private static bool IsCorLib(AssemblyNameInfo assemblyNameInfo)
    {
      if (assemblyNameInfo.IsMscorlib())
        return true;

      return false;
    }

    private PlatformID GuessPlatformIdByCorlib([NotNull] AssemblyNameInfo cr, AssemblyNameInfo[] otherReferences)
    {
      if (cr == null)
        throw new ArgumentNullException("cr");

      // Providers are asked in the live sequence's order and the first non-null answer wins. Each
      // one gets only its own collected platforms, or an empty list if it has none stored.
      foreach (var provider in myProviders)
      {
        var baseProvider = provider;
        PlatformID platformID = Logger.Catch(() => baseProvider.DetectPlatformIdByReferences(cr, otherReferences, myPlatformsByProvider.TryGetValue(baseProvider, EmptyList<PlatformInfo>.InstanceList)));
        if (platformID != null)
          return platformID;
      }

      return null;
    }

    private static int GetPathDepth(FileSystemPath path)
    {
      // Depth is the number of backslashes in the upper-cased canonical path. For example, C:\A\B
      // gives 2.
      string canonicalPath = path.UpperCanonicalPath;

      int slashes = 0;
      for (int i = 0; i < canonicalPath.Length; i++)
        if (canonicalPath[i] == '\\')
          slashes++;

      return slashes;
    }

    private static int ComparePathsByDepth(FileSystemPath a, FileSystemPath b)
    {
      int depthA = GetPathDepth(a);
      int depthB = GetPathDepth(b);
      // B is compared with A, not A with B, so the deeper path sorts first.
      int depthComparison = depthB.CompareTo(depthA);

      if (depthComparison != 0)
        return depthComparison;

      return string.CompareOrdinal(a.UpperCanonicalPath, b.UpperCanonicalPath);
    }

    private PlatformID GuessPlatformIdByPath(FileSystemPath assemblyPath)
    {
      foreach (Pair<FileSystemPath, PlatformID> prefixes in myPlatformFoldersPrefixes)
      {
        if (prefixes.First.IsPrefixOf(assemblyPath))
          return prefixes.Second;
      }

      return null;
    }

    private static int GetFrameworkIdentifierWeight(FrameworkIdentifier frameworkIdentifier)
    {
      // Weights rank identifiers when versions tie: NetCore (100) over NetFramework (10) over any
      // other identifier (0).
      if (frameworkIdentifier == FrameworkIdentifier.NetCore) return 100;
      if (frameworkIdentifier == FrameworkIdentifier.NetFramework) return 10;

      return 0;
    }

    private static int GetProfileWeight(ProfileIdentifier profile)
    {
      // Profile weights: Default 10, Client 5, other profiles 0, Runtime -5. A Runtime profile
      // therefore loses to every other profile at the same version and identifier.
      if (profile == ProfileIdentifier.Default) return 10;
      if (profile == ProfileIdentifier.Client) return 5;
      if (profile == ProfileIdentifier.Runtime) return -5;

      return 0;
    }

    /// <summary>
    /// Orders candidates best-first: higher major version, then higher minor, then heavier
    /// identifier, then heavier profile, then ascending ordinal full name. For example, 4.5 Default
    /// comes before 4.0 Client, and at equal versions NetCore comes before NetFramework.
    /// </summary>
    private static int CompareIdCandidates(PlatformID x, PlatformID y)
    {
      #region lambda
      int c;
      c = y.Version.Major.CompareTo(x.Version.Major);
      if (c != 0) return c;
      c = y.Version.Minor.CompareTo(x.Version.Minor);
      if (c != 0) return c;
      c = GetFrameworkIdentifierWeight(y.Identifier).CompareTo(GetFrameworkIdentifierWeight(x.Identifier));
      if (c != 0) return c;
      c = GetProfileWeight(y.Profile).CompareTo(GetProfileWeight(x.Profile));
      if (c != 0) return c;

      return string.CompareOrdinal(x.FullName, y.FullName);
      #endregion
    }

    public override void Dump(TextWriter writer, FileSystemPath rootPath = null, FileSystemPath replacePath = null)
    {
      // When rootPath is given, any path under it is rewritten as replacePath plus the remainder.
      // All other paths are printed as they are.
      Func<FileSystemPath, FileSystemPath> MakePathPretty = rootPath.IsNullOrEmpty()
        ? JetFunc<FileSystemPath>.Identity
        : path => rootPath.IsPrefixOf(path) ? replacePath.Combine(path.RemovePrefix(rootPath)) : path;

      writer.WriteLine("GacPath: {0}", MakePathPretty(GacPath));
      writer.WriteLine("GacPath40: {0}", MakePathPretty(Gac40Path));
      writer.WriteLine("DefaultPlatformId: {0}", GetDefaultPlatformInfo().PlatformID);

      // Platforms are listed sorted case-insensitively by their id text, so the dump order does
      // not depend on provider order.
      foreach (PlatformInfo info in GetAllPlatformInfos().OrderBy(x => x.PlatformID.ToString(), StringComparer.OrdinalIgnoreCase))
      {
        writer.WriteLine();
        writer.WriteLine("+++ PlatformId: {0}", info.PlatformID);
        foreach (FileSystemPath path in info.PlatformFolders)
          writer.WriteLine("FrameworkDirectory: {0}", MakePathPretty(path));

        foreach (FileSystemPath path1 in info.AdditionalAssemblyFolders)
          writer.WriteLine("AdditionalAssemblyFolder: {0}", MakePathPretty(path1));

        // An empty mscorlib path is printed as a marker instead of a path.
        writer.WriteLine("MscorlibPath: {0}", info.MscorlibPath.IsNullOrEmpty() ? "MISSED!!!" : MakePathPretty(info.MscorlibPath).ToString());
        writer.WriteLine("CSharpCompilerPath: {0}", MakePathPretty(info.CSharpCompilerPath));
        writer.WriteLine("VBCompilerPath: {0}", MakePathPretty(info.VBCompilerPath));
        writer.WriteLine("MSBuildPath: {0}", MakePathPretty(info.MSBuildPath));
        writer.WriteLine("MicrosoftVisualBasicPath: {0}", MakePathPretty(info.MicrosoftVisualBasicPath));
        writer.WriteLine("Config: {0}", MakePathPretty(info.Config));
      }

      writer.WriteLine();
      writer.WriteLine("Prefixes: ");
      // Prefixes are printed in lookup order, deepest first.
      foreach (var prefix in myPlatformFoldersPrefixes)
        writer.WriteLine("{0} -> {1}", MakePathPretty(prefix.First), prefix.Second);
    }

    public override bool IsFrameworkAssembly(FileSystemPath fileSystemPath)
    {
      // True as soon as any registered platform claims the file.
      return myAllPlatforms.Any(info => info.IsFrameworkAssembly(fileSystemPath));
    }

    public override IEnumerable<PlatformInfo> GetAllPlatformInfos()
    {
      return myAllPlatforms.AsReadOnly();
    }

    [CanBeNull]
    public override PlatformInfo GetPlatformInfo([CanBeNull] PlatformID platformID)
    {
      if (platformID == null)
        return null;

      var frameworkIdentifier = platformID.Identifier;
      var profile = platformID.Profile;

      var sameDimension = new List<PlatformInfo>();
      var greaterDimension = new List<PlatformInfo>();
      foreach (var info in myAllPlatforms)
      {
        // Only platforms with the same identifier and profile, and a version not below the
        // request, are considered.
        if (!info.Identifier.Equals(frameworkIdentifier) || !info.Profile.Equals(profile) || info.Version < platformID.Version)
          continue;

        // An exact version match is returned at once. Otherwise, platforms sharing the requested
        // major.minor are preferred. For example, a request for 4.0 with 4.0.1 and 4.5 registered
        // picks from the 4.0.x group.
        if (info.Version == platformID.Version)
          return info;

        if (info.Version.Major == platformID.Version.Major && info.Version.Minor == platformID.Version.Minor)
          sameDimension.Add(info);
        else
          greaterDimension.Add(info);
      }

      if (sameDimension.Any())
      {
        sameDimension.Sort(PlatformInfoVersionComparer.Instance);
        return sameDimension.Last();
      }

      // With no same major.minor match, the last of the higher versions in comparer order is
      // returned. If there are none, the result is null.
      greaterDimension.Sort(PlatformInfoVersionComparer.Instance);
      return greaterDimension.LastOrDefault();
    }

    public override PlatformInfo GetDefaultPlatformInfo()
    {
      // Uses the cached default and recomputes it from the current list only when the cache is
      // null.
      return myDefaultPlatformInfo ?? DefaultPlatformUtil.GetDefaultPlatformInfo(myAllPlatforms);
    }

    void IExternalSourcesDebugInfoProvider.Dump(TextWriter sw)
    {
      Dump(sw);
    }
  }
}
