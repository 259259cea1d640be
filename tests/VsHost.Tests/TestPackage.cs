using System;
using System.Drawing;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.Env;
using JetBrains.DataFlow;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.Customization;
using JetBrains.VsIntegration.Package;

namespace VsHost.Tests
{
  /// <summary>
  /// The test package's product: the assemblies for each IDE configuration come from this assembly's AllAssemblies.xml.
  /// </summary>
  public class TestProductDescriptor : ApplicationDescriptorLite, IVsApplicationDescriptor
  {
    public TestProductDescriptor() : base("VsHostTests", typeof(TestProductDescriptor).Assembly, "VsHost.Tests.AllAssemblies.xml")
    {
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
      get { return new Guid("5B2E6D4C-7A19-4C3E-9F0B-1D8A2E3C4F56"); }
    }
  }

  /// <summary>
  /// The package the stand-in host starts. Once sited, it tells on standard output which configuration the environment
  /// of the platform's host was started in, and when the environment composes its product and ends it. Not public: the
  /// test discovery, which reads the methods of public types, cannot read VsPackage's WPF ones under Mono.
  /// </summary>
  internal class TestPackage : VsPackage
  {
    public TestPackage() : base(typeof(TestProductDescriptor).AssemblyQualifiedName)
    {
      // VsPackage made its host on this site first; this gets the same one
      Site.ForEachValue_NotNull(Disposables, (lifetime, site) =>
      {
        var environment = JetVisualStudioHost.GetOrCreateHost(site).Environment;
        Console.WriteLine("[package] host environment: {0}", environment.Configuration.ConfigurationName);
        environment.Container.GetComponent<RunningProducts>().ProductContainersComposed.ForEachItem(lifetime, (lifetimeProduct, product) =>
        {
          Console.WriteLine("[package] product {0} composed", product.Key.ProductName);
          lifetimeProduct.AddAction(() => Console.WriteLine("[package] product {0} ended", product.Key.ProductName));
        });
      });
    }
  }

  /// <summary>
  /// A part of the test product listed for the IDE 11.0 configuration only: it tells when the product composed it and
  /// when its lifetime ends.
  /// </summary>
  [ShellComponent]
  public class Vs11Part
  {
    public Vs11Part(Lifetime lifetime, IVsEnvironmentInformation vs)
    {
      Console.WriteLine("[package] Vs11Part started in the IDE {0}", vs.VsVersion4);
      lifetime.AddAction(() => Console.WriteLine("[package] Vs11Part ended"));
    }
  }
}
