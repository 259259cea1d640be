using System;
using System.Collections.Generic;
using System.IO;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Lazy;

namespace JetBrains.Metadata.Utils
{
  /// <summary>
  /// Finds assemblies in the global assembly caches: the one of .NET 2.0 (%windir%\assembly) and
  /// the one of .NET 4 (%windir%\Microsoft.NET\assembly). Both keep an assembly in
  /// Name\[platform_]Version_Culture_PublicKeyToken\Name.dll under a folder per architecture;
  /// under Mono there is one cache, without architecture folders.
  /// </summary>
  public static class GacUtil
  {
    private static readonly string[] ourArchitectureFolders = {"GAC_MSIL", "GAC_32", "GAC_64", "GAC"};

    private static bool IsMono
    {
      get { return Type.GetType("Mono.Runtime") != null; }
    }

    public static readonly JetBrains.Util.Lazy.Lazy<FileSystemPath> SystemGacPath =
      Lazy.Of(() => GetGacPath("assembly"), true);

    public static readonly JetBrains.Util.Lazy.Lazy<FileSystemPath> SystemGacPath40 =
      Lazy.Of(() => GetGacPath(Path.Combine("Microsoft.NET", "assembly")), true);

    private static FileSystemPath GetGacPath(string underWindows)
    {
      string root = IsMono
                      ? Path.Combine(Path.GetDirectoryName(Path.GetDirectoryName(typeof(object).Assembly.Location)), "gac")
                      : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows), underWindows);
      return Directory.Exists(root) ? new FileSystemPath(root) : FileSystemPath.Empty;
    }

    [CanBeNull]
    public static FileSystemPath ResolveInGac([NotNull] AssemblyNameInfo name)
    {
      return ResolveInGac(name, SystemGacPath.Value);
    }

    [CanBeNull]
    public static FileSystemPath ResolveInGac([NotNull] AssemblyNameInfo name, [CanBeNull] FileSystemPath gacPath)
    {
      return Resolve(name, "", gacPath);
    }

    [CanBeNull]
    public static FileSystemPath ResolveInGac40([NotNull] AssemblyNameInfo name, [NotNull] string platform, [CanBeNull] FileSystemPath gacPath40)
    {
      return Resolve(name, platform + "_", gacPath40);
    }

    /// <summary>
    /// Only strong-named assemblies are in a cache, so a name without version or public key token
    /// is never found.
    /// </summary>
    [CanBeNull]
    private static FileSystemPath Resolve([NotNull] AssemblyNameInfo name, string prefix, [CanBeNull] FileSystemPath gacPath)
    {
      if (name == null)
        throw new ArgumentNullException("name");
      byte[] publicKeyToken = name.GetPublicKeyToken();
      if (gacPath == null || gacPath.IsEmpty || name.Version == null || publicKeyToken == null || publicKeyToken.Length == 0)
        return null;

      string culture = string.IsNullOrEmpty(name.CultureInfo) || name.CultureInfo == "neutral" ? "" : name.CultureInfo;
      string folder = prefix + name.Version + "_" + culture + "_" + publicKeyToken.GetPublicKeyTokenString();
      foreach (FileSystemPath root in GetRoots(gacPath))
      {
        FileSystemPath file = root.Combine(name.Name).Combine(folder).Combine(name.Name + ".dll");
        if (file.ExistsFile)
          return file;
      }
      return null;
    }

    private static IEnumerable<FileSystemPath> GetRoots(FileSystemPath gacPath)
    {
      foreach (string folder in ourArchitectureFolders)
        yield return gacPath.Combine(folder);
      yield return gacPath;
    }

    /// <summary>Every version of the named assembly in the .NET 2.0 cache.</summary>
    public static IEnumerable<FileSystemPath> GetCandidatesFromGac([NotNull] string name, [CanBeNull] FileSystemPath gacPath)
    {
      return GetCandidates(name, gacPath, false);
    }

    /// <summary>Every version of the named assembly in the .NET 4 cache.</summary>
    public static IEnumerable<FileSystemPath> GetCandidatesFromGac40([NotNull] string name, [CanBeNull] FileSystemPath gacPath40)
    {
      return GetCandidates(name, gacPath40, true);
    }

    private static IEnumerable<FileSystemPath> GetCandidates(string name, FileSystemPath gacPath, bool net40)
    {
      if (gacPath == null || gacPath.IsEmpty)
        yield break;
      foreach (FileSystemPath root in GetRoots(gacPath))
      {
        FileSystemPath assemblyFolder = root.Combine(name);
        if (!assemblyFolder.ExistsDirectory)
          continue;
        foreach (string versionFolder in Directory.GetDirectories(assemblyFolder.FullPath))
        {
          // Folders of the .NET 4 cache start with the platform, "v4.0_".
          if (Path.GetFileName(versionFolder).StartsWith("v4.0_", StringComparison.Ordinal) != net40 && !IsMono)
            continue;
          var file = new FileSystemPath(Path.Combine(versionFolder, name + ".dll"));
          if (file.ExistsFile)
            yield return file;
        }
      }
    }
  }
}
