using System;
using System.Collections.Generic;
using JetBrains.Application.Env.Components;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;

namespace JetBrains.SyneLio.RsIntegration.PluginDescriptors
{
  [RsPluginDescriptor]
  public class Rs70PluginDescriptor : RsPluginDescriptorBase
  {
    public Rs70PluginDescriptor(RawVsServiceProvider serviceProvider, ProductSettingsLocation productSettingsLocation)
      : base(serviceProvider.Value, productSettingsLocation)
    {
    }

    public override string Name
    {
      get { return "SyneLio plug-in for ReSharper 7.0"; }
    }

    public override Version SupportedProductVersion
    {
      get { return new Version(7,0); }
    }

    protected override string PluginAssemblyName
    {
      get { return "JetBrains.SyneLio.RsPlugin.7.0.dll"; }
    }

    public override bool SupportsProductVersion(Version version)
    {
      // Only major and minor are compared, so 7.0.3 matches while 7.1 does not. The version must
      // not be null.
      return version.Major == 7 && version.Minor == 0;
    }

    protected override IEnumerable<string> PlatformAssembliesToResolve
    {
      get { return EmptyArray<string>.Instance; }
    }
  }
}
