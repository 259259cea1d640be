/*
 * Moves the extension from the per-machine folder to the per-user folder of one hive. RunRemote
 * works from live objects and refuses unless the process is elevated; Run builds the same inputs
 * from four settable properties. Jump patches the manifest and enables it in the registry, deletes
 * other registrations in the hive, then copies the folder, empties the source and resets a
 * configuration flag.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.DevTen.Install;

namespace JetBrains.VsIntegration.DevTen.Local
{
  public class JumpVsixFromMachineToPerUserRemote
  {
    [UsedImplicitly]
    public string ProductName { get; set; }

    [UsedImplicitly]
    public Version ProductVersion { get; set; }

    [UsedImplicitly]
    public string VsRootSuffix { get; set; }

    [UsedImplicitly]
    public Version VsVersion { get; set; }

    public static void RunRemote([JetBrains.Annotations.NotNull] IProductNameAndVersion product, [JetBrains.Annotations.NotNull] IVsEnvironmentInformation vsenv)
    {
      if (ProcessUtil.IsRunningElevated())
        Jump(product, vsenv);
      else
        MessageBox.ShowError("Elevation is required in order to execute this action.");
    }

    public void Run()
    {
      Jump(new ProductNameAndVersion(ProductName, ProductVersion),
        new VsEnvironmentInformationEmulated(VsVersion, VsRootSuffix));
    }

    private static void Jump([JetBrains.Annotations.NotNull] IProductNameAndVersion product, [JetBrains.Annotations.NotNull] IVsEnvironmentInformation vsenv)
    {
      if (product == null)
        throw new ArgumentNullException("product");

      if (vsenv == null)
        throw new ArgumentNullException("vsenv");

      // paths
      var relExtPath = VsIntegrationInstaller.GetPerMachineExtensionFolderRelPath(product);
      var perMachineRoot = vsenv.DevEnvInstallDir.Combine(relExtPath);
      var perUserRoot = vsenv.GetVsAppDataPath(Environment.SpecialFolder.LocalApplicationData).Combine(relExtPath);

      // manifest moving
      var manifest = VsixHelper.FindExtensionManifest(perMachineRoot);
      // The manifest is patched while still in the per-machine folder, so the copy made below
      // carries the patched version.
      VsixHelper.AdjustExtensionToRunPerUser_EnableInRegistry(manifest, product, vsenv);

      // Runs before the copy, so this hive-wide delete cannot remove the new per-user folder.
      Jump_CleanupAllPerHiveExtensionsInThisHive(product, vsenv);

      perUserRoot.CreateDirectory();
      IOUtil.CopyDirectory(perMachineRoot.FullPath, perUserRoot.FullPath, true, IOUtil.FileAlreadyExistsPolicy.ABORT);
      // Only the contents are removed; the empty folder left behind is what AskJump treats as
      // nothing left to move.
      perMachineRoot.DeleteChildren();

      VsixHelper.ResetVs11ConfigurationFlag(product, vsenv);
    }

    private static void Jump_CleanupAllPerHiveExtensionsInThisHive(IProductNameAndVersion product, IVsEnvironmentInformation vsenv)
    {
      const ExclusionFlags exclusionFlags = ExclusionFlags.ExcludePerMachineLocation;

      var pathsStaleExtensions = VsixHelper.GetExtensionsInHive(exclusionFlags, product, vsenv);
      pathsStaleExtensions.ForEach(path => Logger.Catch(path.Delete));
    }
  }
}
