using System;
using System.Collections.Generic;
using JetBrains.Application.Env.Components;
using JetBrains.VsIntegration.Application;

namespace JetBrains.SyneLio.RsIntegration.PluginDescriptors
{
  [RsPluginDescriptor]
  public class Rs50PluginDescriptor : RsPluginDescriptorBase
  {
    public Rs50PluginDescriptor(RawVsServiceProvider serviceProvider, ProductSettingsLocation productSettingsLocation)
      : base(serviceProvider.Value, productSettingsLocation)
    {
    }

    public override string Name
    {
      get { return "SyneLio plug-in for ReSharper 5.0"; }
    }

    public override Version SupportedProductVersion
    {
      get { return new Version(5,0); }
    }

    protected override string PluginAssemblyName
    {
      get { return "JetBrains.SyneLio.RsPlugin.5.0.dll"; }
    }

    public override bool SupportsProductVersion(Version version)
    {
      // Only major and minor are compared, so 5.0.1234 matches while 5.1 does not. The version
      // must not be null.
      return version.Major == 5 && version.Minor == 0;
    }

    protected override IEnumerable<string> PlatformAssembliesToResolve
    {
      get { return new[] { "JetBrains.Platform.ReSharper.Shell", "JetBrains.Platform.ReSharper.Util" }; }
    }
  }
}
