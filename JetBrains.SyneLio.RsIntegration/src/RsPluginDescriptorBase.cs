using JetBrains.Application.Env.Components;
using JetBrains.SyneLio.JetIntegration;
using JetBrains.SyneLio.RsFacade;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.SyneLio.RsIntegration
{
    /// <summary>
    /// Common base for the per-version descriptors; all of them load their plug-in assembly from
    /// the same plug-ins directory.
    /// </summary>
    public abstract class RsPluginDescriptorBase : JetPluginDescriptorBase<RsPluginInstallerAttributeBase>
    {
        protected RsPluginDescriptorBase(IServiceProvider serviceProvider, ProductSettingsLocation productSettingsLocation)
            : base(serviceProvider, productSettingsLocation)
        {
        }

        /// <summary>
        /// Returns a token rather than a full path, so the base resolves the actual directory.
        /// </summary>
        protected override string PluginAssemblyHomeDir
        {
            get { return Constants.RESHARPER_PLUGINS_TOKEN; }
        }
    }
}
