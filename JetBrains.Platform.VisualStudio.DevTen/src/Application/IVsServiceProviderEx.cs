/*
 * Extension methods that obtain Visual Studio editor services from an OLE service provider. The
 * component model is fetched as the SComponentModel service, and each editor service is then
 * resolved from that component model, so every call except IComponentModel performs two lookups.
 */
using JetBrains.Annotations;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.OLE.Interop;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Outlining;

namespace JetBrains.VsIntegration.DevTen.Application
{
  static class IVsServiceProviderEx
  {
    #region Known VS services

    [NotNull]
    internal static IComponentModel IComponentModel([NotNull] this IServiceProvider sp)
    {
      // The component model is registered under the SComponentModel service type and returned
      // typed as IComponentModel, which the other three helpers build on.
      return sp.GetService<SComponentModel, IComponentModel>();
    }

    [NotNull]
    internal static IEditorOperationsFactoryService IEditorOperationsFactoryService([NotNull] this IServiceProvider sp)
    {
      return sp.IComponentModel().GetService<IEditorOperationsFactoryService>();
    }

    [NotNull]
    internal static IOutliningManagerService IOutliningManagerService([NotNull] this IServiceProvider sp)
    {
      return sp.IComponentModel().GetService<IOutliningManagerService>();
    }

    [NotNull]
    internal static IVsEditorAdaptersFactoryService IVsEditorAdaptersFactoryService([NotNull] this IServiceProvider sp)
    {
      return sp.IComponentModel().GetService<Microsoft.VisualStudio.Editor.IVsEditorAdaptersFactoryService>();
    }
    #endregion
  }
}
