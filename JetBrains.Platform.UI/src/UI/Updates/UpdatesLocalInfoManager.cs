/*
 * Fills an UpdateLocalEnvironmentInfo from the injected components and flattens it into query
 * string parameters. CollectLocalEnvironmentInfo creates the info object and passes it through
 * CollectCore. CollectCore writes the session id, then fills the licence, OS, product and runtime
 * parts and sets new display and colour parts. Optional sources are checked before each use; when
 * one is missing, its part is skipped or left at its defaults. CollectQueryStringParams then walks
 * the finished object by reflection: it descends into fields marked as containers and emits fields
 * marked as parameters.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.ActivityTrackingNew;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using JetBrains.Application.License;
using JetBrains.Application.PluginSupport;
using JetBrains.UI.Application;
using JetBrains.UI.Application.License;
using JetBrains.UI.Components.Theming;
using JetBrains.Util;
using JetBrains.Util.Special;
using static JetBrains.Application.Env.RunsProducts;

namespace JetBrains.UI.Updates
{
  /// <summary>
  /// Collects the local system, product and licence details sent with update checks, and turns
  /// the members marked <see cref="QueryStringParamAttribute"/> into query string parameters. A
  /// host derives from it to add its own details.
  /// </summary>
  public class UpdatesLocalInfoManager
  {
    [NotNull] private readonly IApplicationDescriptor myProduct;
    [NotNull] private readonly ProductConfigurations myProductConfigurations;
    [NotNull] private readonly ProductSettingsLocation myProductSettingsLocation;
    /// <summary>
    /// May be null; then SessionId is not set.
    /// </summary>
    private readonly PermanentUserId myPermanentUserId;
    /// <summary>
    /// May be null; no window, or a window without a handle, gives an unmeasured display.
    /// </summary>
    [CanBeNull] private readonly IMainWindow myMainWindow;
    /// <summary>
    /// May be null; then the licence part and the product edition stay unset.
    /// </summary>
    [CanBeNull] private readonly ILicenseCheckerComponent myLicenseCheckerComponent;
    [NotNull] private readonly IColorThemeManager myThemeManager;
    /// <summary>
    /// May be null; then no plugin list is collected.
    /// </summary>
    private readonly PluginsDirectory myPluginsDirectory;

    public UpdatesLocalInfoManager(
      [NotNull] IApplicationDescriptor product,
      [NotNull] ProductConfigurations productConfigurations,
      [NotNull] ProductSettingsLocation productSettingsLocation,
      PermanentUserId permanentUserId,
      [Optional, CanBeNull] IMainWindow mainWindow,
      [Optional] ILicenseCheckerComponent licenseCheckerComponent, [NotNull] IColorThemeManager themeManager, PluginsDirectory pluginDirectory)
    {
      // Only these four are checked here. The user id, main window, licence checker and plugins
      // directory may be null, and each is checked where it is used.
      if (product == null) throw new ArgumentNullException("product");
      if (productConfigurations == null) throw new ArgumentNullException("productConfigurations");
      if (productSettingsLocation == null) throw new ArgumentNullException("productSettingsLocation");
      if (themeManager == null) throw new ArgumentNullException("themeManager");
      myProduct = product;
      myProductConfigurations = productConfigurations;
      myProductSettingsLocation = productSettingsLocation;
      myPermanentUserId = permanentUserId;
      myMainWindow = mainWindow;
      myLicenseCheckerComponent = licenseCheckerComponent;
      myThemeManager = themeManager;
      myPluginsDirectory = pluginDirectory;
    }

    /// <summary>
    /// Marks a field whose value goes into the query string, named by its path of field names
    /// (e.g. "Product.Version.Dot4").
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class QueryStringParamAttribute : Attribute
    {
    }

    /// <summary>
    /// Marks a field whose own marked members go into the query string.
    /// </summary>
    [AttributeUsage(AttributeTargets.Field | AttributeTargets.Property)]
    public class QueryStringContainerAttribute : Attribute
    {
    }

    [NotNull]
    public virtual UpdateLocalEnvironmentInfo CollectLocalEnvironmentInfo()
    {
      // An override can create or extend the info object and still fill the common parts through
      // CollectCore.
      return new UpdateLocalEnvironmentInfo().With(CollectCore);
    }

    /// <summary>
    /// The query string parameters of the info object: each marked field by its dotted path, with
    /// the invariant text of its value; fields holding null are left out.
    /// </summary>
    [NotNull]
    public IDictionary<string, string> CollectQueryStringParams([NotNull] object filterable)
    {
      if (filterable == null) throw new ArgumentNullException("filterable");
      var result = new Dictionary<string, string>();
      // Starts with an empty prefix, so a top-level field Foo gives the key "Foo". A field Version
      // inside container Product gives "Product.Version".
      CollectQueryStringParams(filterable, "", result);
      return result;
    }

    private static void CollectQueryStringParams([NotNull] object container, [NotNull] string prefix, [NotNull] IDictionary<string, string> result)
    {
      // Only public instance fields are read.
      foreach (FieldInfo field in container.GetType().GetFields(BindingFlags.Public | BindingFlags.Instance))
      {
        object value = field.GetValue(container);
        // A null is skipped before any attribute check, so a null container adds no keys at all.
        if (value == null)
          continue;
        string name = prefix + field.Name;
        // If a field carries both attributes, the container attribute wins, and the recursion uses
        // the dotted name as its prefix. Fields with neither attribute are ignored. Values are
        // formatted with the invariant culture, so 1.5 gives "1.5" in any locale, and true gives
        // "True".
        if (field.IsDefined(typeof(QueryStringContainerAttribute), true))
          CollectQueryStringParams(value, name + ".", result);
        else if (field.IsDefined(typeof(QueryStringParamAttribute), true))
          result[name] = Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
      }
    }

    /// <summary>
    /// The info object must already hold its License, Os, Product and Runtime parts, because they
    /// are filled in place. Display and Colors are replaced by new objects.
    /// </summary>
    protected void CollectCore([NotNull] UpdateLocalEnvironmentInfo info)
    {
      if (info == null) throw new ArgumentNullException("info");
      if (myPermanentUserId != null)
        info.SessionId = myPermanentUserId.GetUniqueUserId();
      CollectLicense(info.License);
      CollectOs(info.Os);
      CollectProduct(info.Product);
      CollectRuntime(info.Runtime);
      info.Display = CollectDisplay();
      info.Colors = CollectColors();
    }

    private void CollectLicense([NotNull] UpdateLocalEnvironmentInfo.LicenseSubInfo infoLicense)
    {
      // The licence value is read once. With no checker, or no licence, every licence field keeps
      // its prior value.
      ILicenseInformation license = myLicenseCheckerComponent != null ? myLicenseCheckerComponent.LicenseInformation.Value : null;
      if (license == null)
        return;
      infoLicense.Mode = license.LicenseMode;
      if (license.Edition != null)
        infoLicense.Edition = license.Edition.ToString();
      // The user-level fields below need UserLicense; without it, only mode and edition are set.
      LicenseData data = license.UserLicense;
      if (data == null)
        return;
      infoLicense.UserName = data.UserName;
      infoLicense.CompanyName = data.CompanyName;
      infoLicense.CustomerId = data.CustomerId;
      infoLicense.EditionCode = data.EditionCode;
      infoLicense.IsEndless = data.IsEndless;
      infoLicense.LicenseType = data.LicenseType;
      infoLicense.GeneratedOn = new UpdateLocalEnvironmentInfo.DateTimeSubInfo(data.GenerationDate);
      // An endless licence gets no ExpiresOn, so that field stays unset.
      if (!data.IsEndless)
        infoLicense.ExpiresOn = new UpdateLocalEnvironmentInfo.DateTimeSubInfo(data.ExpirationDate);
      infoLicense.ProductVersion = new UpdateLocalEnvironmentInfo.VersionSubInfo(data.ProductVersionAsVersion);
    }

    private static void CollectOs([NotNull] UpdateLocalEnvironmentInfo.OsSubInfo infoOs)
    {
      OperatingSystem os = Environment.OSVersion;
      infoOs.FullName = os.VersionString;
      infoOs.Platform = os.Platform.ToString();
      infoOs.ServicePack = os.ServicePack;
      infoOs.Version = new UpdateLocalEnvironmentInfo.VersionSubInfo(os.Version);
      // In a 32-bit process on 64-bit Windows, the variable reads x86. When the variable is
      // missing, the 64-bit OS check picks AMD64 or x86.
      infoOs.ProcessorArchitecture = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE") ?? (Environment.Is64BitOperatingSystem ? "AMD64" : "x86");
    }

    private void CollectProduct([NotNull] UpdateLocalEnvironmentInfo.ProductSubInfo infoProduct)
    {
      infoProduct.BuiltOn = new UpdateLocalEnvironmentInfo.DateTimeSubInfo(myProduct.BuiltOn);
      infoProduct.CompanyName = CompanyInfo.Name;
      infoProduct.FullName = myProduct.ProductFullName;
      infoProduct.Name = myProduct.ProductName;
      infoProduct.Version = new UpdateLocalEnvironmentInfo.VersionSubInfo(myProduct.ProductVersion);
      // The edition is read again here, because CollectLicense stores it only in the licence part.
      ILicenseInformation license = myLicenseCheckerComponent != null ? myLicenseCheckerComponent.LicenseInformation.Value : null;
      if (license != null && license.Edition != null)
        infoProduct.Edition = license.Edition.ToString();
      if (myPluginsDirectory != null)
        infoProduct.Plugins = myPluginsDirectory.Plugins.Select(plugin => plugin.Presentation.Title).Where(title => !string.IsNullOrEmpty(title)).AggregateString(";");
    }

    private void CollectRuntime([NotNull] UpdateLocalEnvironmentInfo.RuntimeSubInfo infoRuntime)
    {
      infoRuntime.AllAssembliesResourceName = myProduct.AllAssembliesResourceName;
      infoRuntime.ApplicationDescriptorTypeFullName = myProduct.GetType().FullName;
      // The attribute is read from the assembly that defines the concrete descriptor type, not
      // from this assembly. Without the attribute, the value is an empty string.
      var configuration = (AssemblyConfigurationAttribute) Attribute.GetCustomAttribute(myProduct.GetType().Assembly, typeof(AssemblyConfigurationAttribute));
      infoRuntime.AssemblyConfiguration = configuration != null ? configuration.Configuration : "";
      infoRuntime.InstallDir = myProductSettingsLocation.InstallDir.FullPath;
      infoRuntime.IsInInternalMode = myProductConfigurations.IsInternalMode();
    }

    [NotNull]
    private UpdateLocalEnvironmentInfo.DisplayInfo CollectDisplay()
    {
      // Measured on the main window when there is one; zero marks a display not measured.
      if (myMainWindow == null || myMainWindow.Handle == IntPtr.Zero)
        return new UpdateLocalEnvironmentInfo.DisplayInfo();
      try
      {
        // The DPI comes from the device of the main window's handle. Any failure is logged
        // silently and reported as an unmeasured display, so collection goes on.
        using (Graphics graphics = Graphics.FromHwnd(myMainWindow.Handle))
          return new UpdateLocalEnvironmentInfo.DisplayInfo(graphics.DpiX, graphics.DpiY);
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
        return new UpdateLocalEnvironmentInfo.DisplayInfo();
      }
    }

    [NotNull]
    private UpdateLocalEnvironmentInfo.ColorsInfo CollectColors()
    {
      ColorTheme theme = myThemeManager.GetCurrentColorTheme();
      // With no current theme, an empty ColorsInfo is returned.
      if (theme == null)
        return new UpdateLocalEnvironmentInfo.ColorsInfo();
      // The window background and window text colours, each turned from ARGB bytes into hex.
      return new UpdateLocalEnvironmentInfo.ColorsInfo(ToHex(theme.GetARGBColor(ThemeColor.Window)), ToHex(theme.GetARGBColor(ThemeColor.WindowText)));
    }

    /// <summary>An ARGB colour as "#AARRGGBB".</summary>
    private static string ToHex([NotNull] byte[] argb)
    {
      // Each byte becomes two upper-case hex digits, in array order: bytes 255, 30, 144, 255 give
      // "#FF1E90FF".
      return "#" + argb.AggregateString("", (sb, b) => sb.Append(b.ToString("X2")));
    }
  }
}
