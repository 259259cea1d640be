using System;
using System.Collections.Generic;
using JetBrains.Application.Env.Components;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;

namespace JetBrains.SyneLio.RsIntegration.PluginDescriptors
{
  [RsPluginDescriptor]
  public class Rs71PluginDescriptor : RsPluginDescriptorBase
  {
    public Rs71PluginDescriptor(RawVsServiceProvider serviceProvider, ProductSettingsLocation productSettingsLocation)
      : base(serviceProvider.Value, productSettingsLocation)
    {
    }

    public override string Name
    {
      get { return "SyneLio plug-in for ReSharper 7.1"; }
    }

    public override Version SupportedProductVersion
    {
      get { return new Version(7,1); }
    }

    protected override string PluginAssemblyName
    {
      get { return "JetBrains.SyneLio.RsPlugin.7.1.dll"; }
    }

    public override bool SupportsProductVersion(Version version)
    {
      // Build and revision are ignored, so 7.1.4 returns true while 7.0 and 8.1 return false. The
      // version must not be null.
      return version.Major == 7 && version.Minor == 1;
    }

    protected override IEnumerable<string> PlatformAssembliesToResolve
    {
      get { return EmptyArray<string>.Instance; }
    }
  }
}
