/*
 * Builds the registry keys and folder paths where settings are kept, at scopes from one product
 * version in one environment up to all products of any version. Each path is the company name, a
 * product folder, a version folder and optional extra segments. These are joined by the virtual
 * GetSettingsPathSuffix overload, which derived classes can override together with the
 * extra-segment hook. The class also finds legacy user settings folders and files. It guesses the
 * install directory through a chain of fallbacks.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using JetBrains.Annotations;
using JetBrains.Application.Components;
using JetBrains.Application.Settings.Storage.Persistence;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.Env.Components
{
  [EnvironmentComponent(Sharing.Common)]
  public class AnyProductSettingsLocation
  {
    public static readonly string ProductRegistryKeyPrefix_Software = "Software";
    public static readonly string LegacyUserSettingsFileName = "UserSettings.xml";
    public static readonly string GlobalSettingsStorageFileName =
      "GlobalSettingsStorage." + XmlFileSettingsStorage.SettingsStorageFileExtension;
    public static readonly string LegacyWorkspaceSettingsFileName = "Workspace.xml";
    
    /// <summary>
    /// Used as the product folder when no product name is given.
    /// </summary>
    [NotNull] public static readonly string AllProductsFolderName = "DotNet";
    /// <summary>
    /// Version folder used when no version is given.
    /// </summary>
    public static readonly string AnyVersionString = "vAny";
    [NotNull]
    public string GetSettingsPathSuffix(ProductSettingsLocationFlag flag, [CanBeNull] IProductNameAndVersion product = null)
    {
      switch(flag) {
        case ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment:
          if(product==null) throw new ArgumentNullException("product");
          return GetSettingsPathSuffix(product.ProductName, product.ProductVersion, GetSettingsPathSuffixAdditionalParameters());
        case ProductSettingsLocationFlag.ThisProductThisVersionAnyEnvironment:
          if(product==null) throw new ArgumentNullException("product");
          return GetSettingsPathSuffix(product.ProductName, product.ProductVersion, additionalParameters: null);
        case ProductSettingsLocationFlag.ThisProductAnyVersion:
          if(product==null) throw new ArgumentNullException("product");
          return GetSettingsPathSuffix(product.ProductName, version: null, additionalParameters: null);
        case ProductSettingsLocationFlag.AnyProductAnyVersion:
          return GetSettingsPathSuffix(nameProduct: null, version: null, additionalParameters: null);
        case ProductSettingsLocationFlag.AnyProductPlatformVersion:
          // The platform-wide scope uses a fixed 1.0 version, giving a folder ending in
          // DotNet\v1.0.
          return GetSettingsPathSuffix(nameProduct: null, version: new Version(1, 0, 0, 0), additionalParameters: null);
        default:
          throw new ArgumentOutOfRangeException("flag", flag, "Unexpected flag.");
      }
    }

    [NotNull]
    public string GetSettingsRegistryKey(ProductSettingsLocationFlag flag, 
      [CanBeNull] IProductNameAndVersion product = null)
    {
      // E.g. Software\<company>\DotNet\vAny for AnyProductAnyVersion, where <company> is
      // CompanyInfo.Name.
      return ProductRegistryKeyPrefix_Software + "\\" + GetSettingsPathSuffix(flag, product);
    }

    [NotNull]
    public FileSystemPath GetUserSettingsDir(Environment.SpecialFolder basefolder, ProductSettingsLocationFlag flag, 
      [CanBeNull] IProductNameAndVersion product = null)
    {
      // The directory is created on demand; if creation fails, the error is logged and the path is
      // still returned.
      var dir = basefolder.ToFileSystemPath().Combine(GetSettingsPathSuffix(flag, product));
      try {
        dir.CreateDirectory();
      } catch (Exception ex) {
        Logger.LogException(ex);
      }
      return dir;
    }

    [NotNull]
    public virtual string GetSettingsPathSuffix([CanBeNull] string nameProduct, [CanBeNull] Version version,
      [CanBeNull] IList<JetTuple<string, string>> additionalParameters)
    {
      var result = new StringBuilder();
      result.Append(CompanyInfo.Name);
      result.Append('\\');
      result.Append(StringUtil.IsEmpty(nameProduct) ? AllProductsFolderName : nameProduct);
      result.Append('\\');
      // ToString(2) keeps only major and minor, so all builds of one minor version share a folder.
      if (version!=null)
        result.Append('v').Append(version.ToString(2));
      else
        result.Append(AnyVersionString);

      if (additionalParameters!=null) {
        foreach (var param in additionalParameters) {
          result.Append('\\');
          result.Append(param.A);
          // Each pair's two strings are joined with no separator between them.
          result.Append(param.B);
        }
      }
      return result.ToString();
    }
    /// <summary>
    /// Extra path segments for the environment-specific scope; none by default.
    /// </summary>
    public virtual IList<JetTuple<string, string>> GetSettingsPathSuffixAdditionalParameters()
    {
      return null;
    }

    /// <summary>
    /// Lists folders under ApplicationData\&lt;company&gt;\&lt;product&gt; named like v5.1, each
    /// paired with its parsed version, newest version first.
    /// </summary>
    public virtual IEnumerable<JetTuple<FileSystemPath, Version>> GetLegacyUserSettingsRoamingLegacyDirs(
      [NotNull] IProductNameAndVersion product)
    {
      if(product == null) throw new ArgumentNullException("product");
      var productfolder = Environment.SpecialFolder.ApplicationData.ToFileSystemPath().Combine(CompanyInfo.Name).Combine(product.ProductName);
      var list = new List<JetTuple<FileSystemPath, Version>>();
      // Matches only names like v5.1 or V12.0; names such as v5 or v5.1.2 are skipped.
      var re = new Regex("^v(?<ProductVersionMajor>\\d+)\\.(?<ProductVersionMinor>\\d+)$", RegexOptions.IgnoreCase | RegexOptions.Singleline);
      foreach(FileSystemPath child in productfolder.GetChildDirectories("*", PathSearchFlags.None)) {
        Match m = re.Match(child.Name);
        if(m.Success) {
          int maj;
          int min;
          // Digit runs too large for an int fail TryParse, and such folders are skipped as well.
          if(Int32.TryParse(m.Groups["ProductVersionMajor"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out maj) && Int32.TryParse(m.Groups["ProductVersionMinor"].Value, NumberStyles.Integer, CultureInfo.InvariantCulture, out min)) {
            var version = new Version(maj, min);
            list.Add(JetTuple.Of(child, version));
          }
        }
      }

      // Order by version number, descending (like 5 -> 4 -> 3)
      list.Sort((α, β) => -α.B.CompareTo(β.B));

      return list.Select(tuple => JetTuple.Of(tuple.A, tuple.B)).ToList();
    }

    [NotNull]
    public virtual FileSystemPath GetLegacyUserSettingsXmlPath(
      [NotNull] IProductNameAndVersion product)
    {
      if(product == null) throw new ArgumentNullException("product");
      // The legacy file sits in the version- and environment-specific folder under roaming
      // ApplicationData, which is created if missing.
      return GetUserSettingsDir(Environment.SpecialFolder.ApplicationData, ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment, product).Combine(LegacyUserSettingsFileName);
    }

    [NotNull]
    public virtual FileSystemPath GetLegacyWorkspaceXmlPath(
      [NotNull] IProductNameAndVersion product)
    {
      if(product == null) throw new ArgumentNullException("product");
      // Same folder as the legacy user settings file, differing only in file name.
      return GetUserSettingsDir(Environment.SpecialFolder.ApplicationData, ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment, product).Combine(LegacyWorkspaceSettingsFileName);
    }

    [NotNull]
    public FileSystemPath GetInstallDir([NotNull] IApplicationDescriptor product)
    {
      if(product == null) throw new ArgumentNullException("product");

      var installdir = (FileSystemPath)null;
      if(installdir == null) Logger.Catch(() => {
        installdir = new FileSystemPath(new Uri(product.AllAssembliesResourceAssembly.CodeBase).LocalPath).Directory;
      });
      if(installdir == null) Logger.Catch(() => {
        // Builds a path like ProgramFiles\<company>\<product>\v8.0 from the product's name and
        // major.minor version.
        installdir = Environment.SpecialFolder.ProgramFiles.ToFileSystemPath().Combine(CompanyInfo.Name).Combine(
          product.ProductName).Combine("v" + product.ProductVersion.ToString(2));
      });
      if(installdir == null) Logger.Catch(() => { return installdir = FileSystemUtil.GetCurrentDirectory(); });
      if(installdir == null) installdir = FileSystemPath.Empty;
      return installdir;
    }
  }

}
