/*
 * Describes the SyneLio plugin build for dotCover 2.2. It gives the plugin assembly file to load,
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
  public class DotCover22PluginDescriptor : DotCoverPluginDescriptorBase {
    /// <summary>
    /// The raw Visual Studio service provider is unwrapped via Value before it reaches the base
    /// constructor.
    /// </summary>
    public DotCover22PluginDescriptor(RawVsServiceProvider serviceProvider,
                                      ProductSettingsLocation productSettingsLocation) 
      : base(serviceProvider.Value, productSettingsLocation) {
    }

    public override string Name {
      get {
        return "SyneLio plug-in for dotCover 2.2";
      }
    }

    public override Version SupportedProductVersion {
      get {
        return new Version(2, 2);
      }
    }

    /// <summary>
    /// Only major and minor are compared, so 2.2 with any build matches, while 2.3 or 3.0 do not.
    /// </summary>
    public override bool SupportsProductVersion(Version version) {
      return version.Major == 2 && version.Minor == 2;
    }

    protected override string PluginAssemblyName {
      get {
        return "JetBrains.SyneLio.DotCoverPlugin.2.2.dll";
      }
    }

    /// <summary>
    /// This is the same platform list as the 2.0 and 2.1 descriptors, including VisualStudio.Core.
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
