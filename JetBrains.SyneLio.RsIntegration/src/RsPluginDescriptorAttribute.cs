using System;
using JetBrains.Annotations;
using JetBrains.SyneLio.JetIntegration;

namespace JetBrains.SyneLio.RsIntegration
{
    /// <summary>
    /// Marks descriptor classes for discovery; it may only be applied to types implementing the
    /// descriptor interface.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    [BaseTypeRequired(typeof(IJetPluginDescriptor))]
    public sealed class RsPluginDescriptorAttribute : JetPluginDescriptorAttribute
    {
    }
}
