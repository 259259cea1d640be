using System;
using System.Drawing;
using System.Reflection;
using JetBrains.Application;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.License;
using JetBrains.VsIntegration.Customization;

namespace JetBrains.SyneLio.VsPackage
{
  /// <summary>
  /// The add-in's product, as the package names it (SyneLioVsPackage): the product is free, so it has no licence
  /// support and no exception-report strategy or issue tracker of its own; its version and build date are those of
  /// this assembly; its all-assemblies list is embedded here (resources/AllAssemblies.xml).
  /// </summary>
  public class SyneLioApplicationDescriptor : ApplicationDescriptor, IVsApplicationDescriptor
  {
    /// <summary>
    /// The package's own GUID (SyneLioVsPackage): the package is the one that provides the product's markers.
    /// </summary>
    private static readonly Guid ourVsMarkerTypeProviderGuid = new Guid("a2533ab8-712f-4f32-9c30-ea751aee885c");

    public override Assembly AllAssembliesResourceAssembly
    {
      get { return GetType().Assembly; }
    }

    public override string AllAssembliesResourceName
    {
      // The LogicalName of the resource in the project file.
      get { return "JetBrains.SyneLio.VsPackage.AllAssemblies.xml"; }
    }

    public override string BuyURL
    {
      get { return ProductURL.ToString(); }
    }

    public override IExceptionReportStrategy DefaultExceptionReportStrategy
    {
      get { return null; }
    }

    public override bool DoCheckLicenseReuseOverNetwork
    {
      get { return false; }
    }

    public override string EvaluationURL
    {
      get { return ProductURL.ToString(); }
    }

    public override IIssueTracker IssueTracker
    {
      get { return null; }
    }

    public override ILicenseSupport LicenseSupport
    {
      get { return null; }
    }

    public override DateTime ProductBirthDate
    {
      // The add-in's assemblies carry "Copyright © 2007-2010".
      get { return new DateTime(2007, 1, 1); }
    }

    public override string ProductFullName
    {
      get { return "SyneLio Add-in " + ProductVersion.ToString(2); }
    }

    public override Icon ProductIcon
    {
      get { return SystemIcons.Application; }
    }

    public override string ProductName
    {
      get { return "SyneLio"; }
    }

    public override Uri ProductURL
    {
      get { return new Uri(Defines.UriCompany, "synelio/"); }
    }

    public Image BmpForVsSplashScreen
    {
      get { return null; }
    }

    public Image ProductPreviewExtensionManager
    {
      get { return null; }
    }

    public Guid VsMarkerTypeProviderGuid
    {
      get { return ourVsMarkerTypeProviderGuid; }
    }
  }
}
