/*
 * Declares what a product exposes to the shell: its identity and build date, web links, images,
 * license and error-report services, and the all-assemblies list that the IApplicationDescriptorEx
 * extension methods filter by configuration to build part catalogues.
 */
using System;
using System.Drawing;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.License;
using JetBrains.Build.AllAssemblies;
using JetBrains.DataFlow;

namespace JetBrains.Application
{
  /// <summary>
  /// Describes one product: its identity, links and images, and the all-assemblies list (an XML
  /// resource of AllAssembliesResourceAssembly) that names the assemblies its parts come from.
  /// </summary>
  public interface IApplicationDescriptor : IProductNameAndVersion
  {
    /// <summary>
    /// The extension methods take the folder of this assembly's code base as the install directory
    /// when they locate the listed assemblies.
    /// </summary>
    [NotNull] Assembly AllAssembliesResourceAssembly { get; }
    [NotNull] string AllAssembliesResourceName { get; }
    [NotNull] AllAssembliesXml AllAssembliesXml { get; }
    [NotNull] IPropertyBag Bag { get; }
    /// <summary>
    /// The about-box version string shows this in the sortable "s" format.
    /// </summary>
    DateTime BuiltOn { get; }
    string BuyURL { get; }
    [CanBeNull] IExceptionReportStrategy DefaultExceptionReportStrategy { get; }
    bool DoCheckLicenseReuseOverNetwork { get; }
    string EvaluationURL { get; }
    [CanBeNull] IIssueTracker IssueTracker { get; }
    [CanBeNull] ILicenseSupport LicenseSupport { get; }
    [CanBeNull] Image ProductAboutBoxImage { get; }
    [CanBeNull] Image ProductDialogHeaderImage { get; }
    [CanBeNull] Image ProductSplashScreenImage { get; }
    DateTime ProductBirthDate { get; }
    [NotNull] string ProductFullName { get; }
    Icon ProductIcon { get; }
    Uri ProductURL { get; }
    [CanBeNull] string SampleErrorReport { get; }
    [CanBeNull] Uri UpdatesFilterUri { get; }
  }
}
