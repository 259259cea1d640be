/*
 * Shared base for every dotCover plugin descriptor. It fixes the installer attribute type to
 * DotCoverPluginInstallerAttributeBase and passes the service provider and settings location to
 * the generic descriptor base. It also names "DotCoverPlugins", the same text as
 * Constants.DOT_COVER_PLUGINS_TOKEN, as the folder that holds plugin assemblies.
 */
using JetBrains.Annotations;
using JetBrains.Application.Env.Components;
using JetBrains.SyneLio.DotCoverFacade;
using JetBrains.SyneLio.JetIntegration;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.SyneLio.DotCoverIntegration {

  public abstract class DotCoverPluginDescriptorBase: JetPluginDescriptorBase<DotCoverPluginInstallerAttributeBase> {

    protected DotCoverPluginDescriptorBase([NotNull] IServiceProvider serviceProvider, [NotNull] ProductSettingsLocation productSettingsLocation)
      : base(serviceProvider, productSettingsLocation) {
    }

    [NotNull]
    protected override string PluginAssemblyHomeDir {
      get {
        return "DotCoverPlugins";
      }
    }
  }
}
