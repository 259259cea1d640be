/*
 * Describes the SyneLio plugin build for dotCover 1.1. It gives the plugin assembly file to load,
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
  public class DotCover11PluginDescriptor : DotCoverPluginDescriptorBase {
    /// <summary>
    /// The raw Visual Studio service provider is unwrapped via Value before it reaches the base
    /// constructor.
    /// </summary>
    public DotCover11PluginDescriptor(RawVsServiceProvider serviceProvider, 
                                      ProductSettingsLocation productSettingsLocation) 
      : base(serviceProvider.Value, productSettingsLocation) {
    }

    public override string Name {
      get {
        return "SyneLio plug-in for dotCover 1.1";
      }
    }

    public override Version SupportedProductVersion {
      get {
        return new Version(1, 1);
      }
    }

    protected override string PluginAssemblyName {
      get {
        return "JetBrains.SyneLio.DotCoverPlugin.1.1.dll";
      }
    }

    /// <summary>
    /// Versions 1.1 and 1.2 list the UI platform assembly, while the 2.x descriptors list
    /// VisualStudio.Core instead.
    /// </summary>
    protected override IEnumerable<string> PlatformAssembliesToResolve {
      get {
        return new[] {
                       "JetBrains.Platform.dotCover.ComponentModel", 
                       "JetBrains.Platform.dotCover.Metadata", 
                       "JetBrains.Platform.dotCover.Shell",
                       "JetBrains.Platform.dotCover.UI",
                       "JetBrains.Platform.dotCover.Util"
                     };
      }
    }

    /// <summary>
    /// Only major and minor are compared, so 1.1 with any build or revision matches, while 1.2 does
    /// not.
    /// </summary>
    public override bool SupportsProductVersion(Version version) {
      return version.Major == 1 && version.Minor == 1;
    }
  }
}
