/*
 * Base attribute that marks plug-in descriptor classes as shell components, and BaseTypeRequired
 * limits it to IJetPluginDescriptor implementations.
 */
using System;
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.SyneLio.JetIntegration
{
  [BaseTypeRequired(typeof(IJetPluginDescriptor)), AttributeUsage(AttributeTargets.Class)]
  public abstract class JetPluginDescriptorAttribute : ShellComponentAttribute
  {
  }
}
