/*
 * Builds the paths that VS integration installers share. The per-machine extension folder is
 * Extensions\<company>\<product>, optionally followed by v<major.minor>. The VS-specific binaries
 * directory is "vs<major.minor>", either relative or under the product binaries directory.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Install;
using JetBrains.Util;


namespace JetBrains.VsIntegration.DevTen.Install
{
  public class VsIntegrationInstaller
  {
    [NotNull]
    public static readonly FileSystemPath DevEnvExtensionsRelPath = Base.DevEnvExtensionsRelPathBase;
    public static readonly FileSystemPath Vs11LocalAppDataComponentModelCacheFolderRelPath = new FileSystemPath("ComponentModelCache");

    /// <summary>
    /// Resolves to "Extensions\extensions.configurationchanged".
    /// </summary>
    [NotNull]
    public static readonly FileSystemPath Vs11MachineExtensionsConfigurationChangedFileRelPath = Base.DevEnvExtensionsRelPathBase.Combine("extensions.configurationchanged");

    [NotNull]
    public static FileSystemPath GetPerMachineExtensionFolderRelPath([NotNull] IProductNameAndVersion product)
    {
      if (product == null)
        throw new ArgumentNullException("product");

      // For example, product version 8.0.1 gives Extensions\<company>\<product>\v8.0.
      return DevEnvExtensionsRelPath
        .Combine(CompanyInfo.Name)
        .Combine(product.ProductName)
        .Combine("v" + product.ProductVersion.ToString(2));
    }


    [NotNull]
    public static FileSystemPath GetPerMachineExtensionFolderRelPath_NoVersionNumber([NotNull] IProductNameAndVersion product)
    {
      if (product == null)
        throw new ArgumentNullException("product");

      return DevEnvExtensionsRelPath
        .Combine(CompanyInfo.Name)
        .Combine(product.ProductName);
    }


    [NotNull]
    public static FileSystemPath GetProductBinariesVsSpecificDir([NotNull] Installer installer)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");

      // Absolute form: the resolved product binaries directory joined with e.g. "vs10.0".
      return installer.SourceFoldersResolver.GetProductBinariesDir().Combine(GetProductBinariesVsSpecificDir_Relative(installer.VsVersion));
    }


    [NotNull]
    public static FileSystemPath GetProductBinariesVsSpecificDir_Relative([NotNull] Version versionVs)
    {
      if (versionVs == null)
        throw new ArgumentNullException("versionVs");

      // ToString(2) keeps major.minor only, so 10.0.30319 gives "vs10.0".
      return new FileSystemPath("vs" + versionVs.ToString(2));
    }


    [NotNull]
    public static FileSystemPath GetProductBinariesVsSpecificDir_Relative([NotNull] Installer installer)
    {
      if (installer == null)
        throw new ArgumentNullException("installer");
      return GetProductBinariesVsSpecificDir_Relative(installer.VsVersion);
    }


    /// <summary>
    /// Because the base path sits in a nested class, it is initialized on first access, so the
    /// outer static fields that read it never see null, whatever their textual order.
    /// </summary>
    static class Base
    {
      public static readonly FileSystemPath DevEnvExtensionsRelPathBase = new FileSystemPath("Extensions");
    }
  }
}
