using System;
using System.Collections.Generic;
using JetBrains.Application.Env.Components;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;

namespace JetBrains.SyneLio.RsIntegration.PluginDescriptors
{
  [RsPluginDescriptor]
  public class Rs61PluginDescriptor : RsPluginDescriptorBase
  {
    public Rs61PluginDescriptor(RawVsServiceProvider serviceProvider, ProductSettingsLocation productSettingsLocation)
      : base(serviceProvider.Value, productSettingsLocation)
    {
    }

    public override string Name
    {
      get { return "SyneLio plug-in for ReSharper 6.1"; }
    }

    public override Version SupportedProductVersion
    {
      get { return new Version(6,1); }
    }

    protected override string PluginAssemblyName
    {
      get { return "JetBrains.SyneLio.RsPlugin.6.1.dll"; }
    }

    public override bool SupportsProductVersion(Version version)
    {
      // Build and revision are ignored, so 6.1.9 matches while 6.0 and 7.1 do not. The version
      // must not be null.
      return version.Major == 6 && version.Minor == 1;
    }

    protected override IEnumerable<string> PlatformAssembliesToResolve
    {
      get { return EmptyArray<string>.Instance; }
    }
  }
}
