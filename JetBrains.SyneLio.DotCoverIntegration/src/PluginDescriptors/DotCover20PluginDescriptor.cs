/*
 * Describes the SyneLio plugin build for dotCover 2.0. It gives the plugin assembly file to load,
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
  public class DotCover20PluginDescriptor : DotCoverPluginDescriptorBase {
    /// <summary>
    /// The raw Visual Studio service provider is unwrapped via Value before it reaches the base
    /// constructor.
    /// </summary>
    public DotCover20PluginDescriptor(RawVsServiceProvider serviceProvider,
                                      ProductSettingsLocation productSettingsLocation)
      : base(serviceProvider.Value, productSettingsLocation) {
    }

    public override string Name {
      get {
        return "SyneLio plug-in for dotCover 2.0";
      }
    }

    public override Version SupportedProductVersion {
      get {
        return new Version(2, 0);
      }
    }

    /// <summary>
    /// Only major and minor are compared, so 2.0 with any build or revision matches, while 2.1 does
    /// not.
    /// </summary>
    public override bool SupportsProductVersion(Version version) {
      return version.Major == 2 && version.Minor == 0;
    }

    protected override string PluginAssemblyName {
      get {
        return "JetBrains.SyneLio.DotCoverPlugin.2.0.dll";
      }
    }

    /// <summary>
    /// Compared with 1.x, UI is dropped and VisualStudio.Core is added.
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
