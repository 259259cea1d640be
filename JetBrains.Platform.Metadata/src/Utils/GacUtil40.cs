/*
 * Finds assemblies in the .NET 4 global assembly cache. The cache root is derived once from the
 * framework install path in the registry and then reused. For each lookup it builds the expected
 * directory from the name, platform, version and public key token, and probes three architecture
 * subfolders in turn. A missing root, version or token yields null rather than an error.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;
using JetBrains.Util.Lazy;
using JetBrains.Util.Interop;
using JetBrains.dataStructures;
using Microsoft.Win32;

namespace JetBrains.Metadata.Utils
{

  public static class GacUtil40
  {
    /// <summary>
    /// Probe order; the first subfolder containing the file wins.
    /// </summary>
    private static readonly string[] GacFolders = {
                                                    "GAC_32",
                                                    "GAC_64",
                                                    "GAC_MSIL"
                                                  };

    #region Gac

    private static FileSystemPath GetGacPath()
    {
      try
      {
        using (RegistryKey netSetup = Registry.LocalMachine.OpenSubKey(
          @"SOFTWARE\Microsoft\NET Framework Setup\NDP\v4\Full"))
        {
          if (netSetup == null)
            return FileSystemPath.Empty;

          var installDir = netSetup.GetValue("InstallPath") as string;
          if (string.IsNullOrEmpty(installDir))
            return FileSystemPath.Empty;

          var path = new FileSystemPath(installDir);

          // The cache root is taken as the "assembly" folder two directory levels above the
          // registry's install path, and it is kept only if it exists.
          FileSystemPath dir = path.Directory.Directory.Combine("assembly");
          if (!dir.ExistsDirectory)
            return FileSystemPath.Empty;

          return dir;
        }
      }
      catch (Exception ex)
      {
        // Any registry or path failure is logged and treated the same as an absent cache.
        Logger.DropException(ex);
        return FileSystemPath.Empty;
      }
    }

    /// <summary>
    /// Evaluated on the first ResolveInGac call, and the result, including an empty path, is reused
    /// afterwards.
    /// </summary>
    private static readonly JetBrains.Util.Lazy.Lazy<FileSystemPath> GacPath =
      Lazy.Of(GetGacPath, true);

    /// <summary>
    /// Resolves assembly path in GAC.
    /// </summary>
    /// <param name="assemblyName">Assembly name parts.</param>
    /// <param name="platform">Targeted platform.</param>
    /// <returns>Resolved assembly path or null.</returns>
    public static FileSystemPath ResolveInGac([NotNull] AssemblyNameInfo assemblyName, string platform)
    {
      if (assemblyName == null)
        throw new ArgumentNullException("assemblyName");

      Version version = assemblyName.Version;
      byte[] publicKeyToken = assemblyName.GetPublicKeyToken();

      // The cache layout needs both version and token to name the directory, so names without them
      // cannot be found here.
      if (version == null || publicKeyToken == null)
        return null;

      FileSystemPath gacPath = GacPath.Value;
      if (gacPath.IsEmpty)
        return null;

      string publicKeyTokenString = publicKeyToken.GetPublicKeyTokenString();
      foreach (string folder in GacFolders)
      {
        FileSystemPath gac = gacPath.Combine(folder);

        try
        {
          FileSystemPath assemblyDir =
            gac.Combine(assemblyName.Name).Combine(platform + "_" + version + "__" + publicKeyTokenString);
          FileSystemPath assembly = assemblyDir.Combine(assemblyName.Name + ".dll");
          if (assembly.ExistsFile)
            return assembly;
        }
        catch (Exception ex)
        {
          // A failure in one subfolder is logged and the next subfolder is still tried.
          Logger.DropException(ex);
        }
      }

      return null;
    }

    #endregion // Gac
  }
}
