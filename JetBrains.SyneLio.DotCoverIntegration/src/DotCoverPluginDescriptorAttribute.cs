using System;
using JetBrains.Annotations;
using JetBrains.SyneLio.JetIntegration;

namespace JetBrains.SyneLio.DotCoverIntegration {

  /// <summary>
  /// Marks a version-specific plug-in descriptor. It may only be applied to classes implementing
  /// IJetPluginDescriptor.
  /// </summary>
  [MeansImplicitUse]
  [BaseTypeRequired(typeof(IJetPluginDescriptor))]
  [AttributeUsage(AttributeTargets.Class)]
  public sealed class DotCoverPluginDescriptorAttribute: JetPluginDescriptorAttribute {
  }
}
