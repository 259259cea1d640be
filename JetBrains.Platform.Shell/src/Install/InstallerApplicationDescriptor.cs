/*
 * Supplies application identity to the installer by wrapping the descriptor of the installed
 * product, which is its only state. Names, version, build and birth dates, images, icon, URLs,
 * assembly list and property bag are all forwarded to that wrapped descriptor. The exception
 * report strategy, issue tracker, license support, sample error report, updates filter URI and
 * splash screen image are fixed at null, and license reuse over the network is always checked. As
 * a result, the installer shows the product's branding without taking on its licensing or
 * error-reporting services.
 */
using System;
using System.Drawing;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.Application.ExceptionReport;
using JetBrains.Application.License;
using JetBrains.Build.AllAssemblies;
using JetBrains.DataFlow;
using JetBrains.ProjectModel;
using JetBrains.Util;

namespace JetBrains.Application.Install
{
  internal class InstallerApplicationDescriptor : IApplicationDescriptor, IProductNameAndVersion
  {
    /// <summary>
    /// Every forwarding property reads from this descriptor, so it must be non-null for the
    /// object's whole lifetime.
    /// </summary>
    private readonly IApplicationDescriptor myDescriptorInstalledProduct;

    public InstallerApplicationDescriptor([NotNull] IApplicationDescriptor descriptorInstalledProduct)
    {
      // Rejecting null here means the forwarding getters never have to guard against it.
      if (descriptorInstalledProduct == null) throw new ArgumentNullException("descriptorInstalledProduct");
      myDescriptorInstalledProduct = descriptorInstalledProduct;
    }

    public Assembly AllAssembliesResourceAssembly
    {
      get { return myDescriptorInstalledProduct.AllAssembliesResourceAssembly; }
    }

    public string AllAssembliesResourceName
    {
      get { return myDescriptorInstalledProduct.AllAssembliesResourceName; }
    }

    public AllAssembliesXml AllAssembliesXml
    {
      get { return myDescriptorInstalledProduct.AllAssembliesXml; }
    }

    public IPropertyBag Bag
    {
      get { return myDescriptorInstalledProduct.Bag; }
    }

    public DateTime BuiltOn
    {
      get { return myDescriptorInstalledProduct.BuiltOn; }
    }

    public string BuyURL
    {
      get { return myDescriptorInstalledProduct.BuyURL; }
    }

    public IExceptionReportStrategy DefaultExceptionReportStrategy
    {
      // Callers receive null rather than the installed product's strategy, so they must handle
      // having no exception reporting.
      get { return null; }
    }

    public bool DoCheckLicenseReuseOverNetwork
    {
      // This is fixed to true and is not taken from the wrapped descriptor.
      get { return true; }
    }

    public string EvaluationURL
    {
      get { return myDescriptorInstalledProduct.EvaluationURL; }
    }

    public IIssueTracker IssueTracker
    {
      get { return null; }
    }

    public ILicenseSupport LicenseSupport
    {
      // No license support is exposed while the installer runs.
      get { return null; }
    }

    public Image ProductAboutBoxImage
    {
      get { return myDescriptorInstalledProduct.ProductAboutBoxImage; }
    }

    public Image ProductDialogHeaderImage
    {
      get { return myDescriptorInstalledProduct.ProductDialogHeaderImage; }
    }

    public DateTime ProductBirthDate
    {
      get { return myDescriptorInstalledProduct.ProductBirthDate; }
    }

    public string ProductFullName
    {
      get { return myDescriptorInstalledProduct.ProductFullName; }
    }

    public Icon ProductIcon
    {
      get { return myDescriptorInstalledProduct.ProductIcon; }
    }

    public string ProductName
    {
      get { return myDescriptorInstalledProduct.ProductName; }
    }

    public Uri ProductURL
    {
      get { return myDescriptorInstalledProduct.ProductURL; }
    }

    public Version ProductVersion
    {
      get { return myDescriptorInstalledProduct.ProductVersion; }
    }

    public string SampleErrorReport
    {
      get { return null; }
    }

    public Uri UpdatesFilterUri
    {
      // A null filter URI is returned here rather than the installed product's value.
      get { return null; }
    }

    #region IApplicationDescriptor Members

    public Image ProductSplashScreenImage
    {
      // No splash image is supplied, even when the installed product has one.
      get { return null; }
    }

    #endregion
  }
}
