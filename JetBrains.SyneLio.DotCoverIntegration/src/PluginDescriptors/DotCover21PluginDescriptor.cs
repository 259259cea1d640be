/*
 * Describes the SyneLio plugin build for dotCover 2.1. It gives the plugin assembly file to load,
 * the dotCover platform assemblies that must be resolved for it, and which installed dotCover
 * versions it accepts. The DotCoverPluginDescriptor attribute marks it alongside the other version
 * descriptors.
 */
using System;
using System.Collections.Generic;
using JetBrains.Application.Env.Components;
using JetBrains.SyneLio.JetIntegration;
using JetBrains.VsIntegration.Application;

namespace JetBrains.SyneLio.DotCoverIntegration.PluginDescriptors {

  [DotCoverPluginDescriptor]
  public class DotCover21PluginDescriptor : DotCoverPluginDescriptorBase {
    /// <summary>
    /// The raw Visual Studio service provider is unwrapped via Value before it reaches the base
    /// constructor.
    /// </summary>
    public DotCover21PluginDescriptor(RawVsServiceProvider serviceProvider,
                                      ProductSettingsLocation productSettingsLocation) 
      : base(serviceProvider.Value, productSettingsLocation) {
    }

    public override string Name {
      get {
        return "SyneLio plug-in for dotCover 2.1";
      }
    }

    public override Version SupportedProductVersion {
      get {
        return new Version(2, 1);
      }
    }

    /// <summary>
    /// Only major and minor are compared, so 2.1.3 matches while 2.0 or 2.2 do not.
    /// </summary>
    public override bool SupportsProductVersion(Version version) {
      return version.Major == 2 && version.Minor == 1;
    }

    protected override string PluginAssemblyName {
      get {
        return "JetBrains.SyneLio.DotCoverPlugin.2.1.dll";
      }
    }

    /// <summary>
    /// This is the same platform list as the 2.0 descriptor, including VisualStudio.Core.
    /// </summary>
    protected override IEnumerable<string> PlatformAssembliesToResolve {
      get {
        return new[] {
                       "JetBrains.Platform.dotCover.ComponentModel", 
                       "JetBrains.Platform.dotCover.Metadata", 
                       "JetBrains.Platform.dotCover.Shell",
                       "JetBrains.Platform.dotCover.Util",
                       "JetBrains.Platform.dotCover.VisualStudio.Core"
                     };
      }
    }
  }
}
