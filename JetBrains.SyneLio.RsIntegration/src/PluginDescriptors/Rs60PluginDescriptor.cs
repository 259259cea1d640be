using System;
using System.Collections.Generic;
using JetBrains.Application.Env.Components;
using JetBrains.VsIntegration.Application;

namespace JetBrains.SyneLio.RsIntegration.PluginDescriptors
{
  [RsPluginDescriptor]
  public class Rs60PluginDescriptor : RsPluginDescriptorBase
  {
    public Rs60PluginDescriptor(RawVsServiceProvider serviceProvider, ProductSettingsLocation productSettingsLocation)
      : base(serviceProvider.Value, productSettingsLocation)
    {
    }

    public override string Name
    {
      get { return "SyneLio plug-in for ReSharper 6.0"; }
    }

    public override Version SupportedProductVersion
    {
      get { return new Version(6,0); }
    }

    protected override string PluginAssemblyName
    {
      get { return "JetBrains.SyneLio.RsPlugin.6.0.dll"; }
    }

    public override bool SupportsProductVersion(Version version)
    {
      // Only major and minor count, so 6.0.5 matches while 6.1 and 5.0 do not. The version must
      // not be null.
      return version.Major == 6 && version.Minor == 0;
    }

    protected override IEnumerable<string> PlatformAssembliesToResolve
    {
      get { return new[] { "JetBrains.Platform.ReSharper.Shell", "JetBrains.Platform.ReSharper.Util" }; }
    }
  }
}
