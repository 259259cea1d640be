/*
 * Binds the shared AnyProductSettingsLocation to one product descriptor, so callers can ask for
 * this product's settings folders, registry key and install folder without passing the product
 * each time. The two directory methods differ only in the base special folder: local application
 * data versus roaming application data. Each call defaults to the flag for this product, this
 * version and this environment.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.Application.Env.Components
{
  [EnvironmentComponent(Sharing.Product)]
  public class ProductSettingsLocation
  {
    [NotNull] public readonly AnyProductSettingsLocation AnyProductSettingsLocation;
    [NotNull] public readonly IApplicationDescriptor Product;


    public ProductSettingsLocation([NotNull] AnyProductSettingsLocation anyProductSettingsLocation, [NotNull] IApplicationDescriptor product)
    {
      if (anyProductSettingsLocation == null) throw new ArgumentNullException("anyProductSettingsLocation");
      if (product == null) throw new ArgumentNullException("product");

      AnyProductSettingsLocation = anyProductSettingsLocation;
      Product = product;
    }


    [NotNull]
    public FileSystemPath GetUserSettingsNonRoamingDir(ProductSettingsLocationFlag flag = ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment)
    {
      return AnyProductSettingsLocation.GetUserSettingsDir(Environment.SpecialFolder.LocalApplicationData, flag, Product);
    }

    [NotNull]
    public FileSystemPath GetUserSettingsRoamingDir(ProductSettingsLocationFlag flag = ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment)
    {
      return AnyProductSettingsLocation.GetUserSettingsDir(Environment.SpecialFolder.ApplicationData, flag, Product);
    }

    /// <summary>
    /// Uses the same default flag as the directory methods, so by default the key and both
    /// directories all target this product, version and environment.
    /// </summary>
    [NotNull]
    public string GetProductRegistryKey(ProductSettingsLocationFlag flag = ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment)
    {
      return AnyProductSettingsLocation.GetSettingsRegistryKey(flag, Product);
    }

    [NotNull]
    public FileSystemPath InstallDir
    {
      get { return AnyProductSettingsLocation.GetInstallDir(Product); }
    }
  }
}
