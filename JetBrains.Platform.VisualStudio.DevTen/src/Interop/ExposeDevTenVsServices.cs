/*
 * Registers Visual Studio editor services with a service map so other components can resolve them.
 * The editor's MEF services are fetched through the component model by the Mef extension below,
 * which defers each lookup into a factory. Two shell services are fetched by service id and
 * exposed under a newer interface.
 */
using System;
using JetBrains.Annotations;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.ComponentModelHost;
using Microsoft.VisualStudio.Editor;
using Microsoft.VisualStudio.Shell.Interop;
using Microsoft.VisualStudio.Text.Classification;
using Microsoft.VisualStudio.Text.IncrementalSearch;
using Microsoft.VisualStudio.Text.Operations;
using Microsoft.VisualStudio.Text.Outlining;
using Microsoft.VisualStudio.Text.Tagging;
using Microsoft.VisualStudio.TextManager.Interop;

namespace JetBrains.VsIntegration.DevTen.Interop
{
    /// <summary> Expose the DevTen services. </summary>
    [WrapVsInterfaces]
    public class ExposeDevTenVsServices : IExposeVsServices
    {
        void IExposeVsServices.Register(VsServiceProviderComponentContainer.VsServiceMap map)
        {
            map.Mef<IVsEditorAdaptersFactoryService>();
            map.Mef<IOutliningManagerService>();
            map.Mef<IEditorOperationsFactoryService>();
            map.Mef<IClassificationTypeRegistryService>();
            map.Mef<IClassificationFormatMapService>();
            map.Mef<IViewTagAggregatorFactoryService>();
            map.Mef<IIncrementalSearchFactoryService>();

            // Each shell service is looked up by its service id and then exposed through the
            // interface given to As.
            map.QueryService<SVsSolution>().As<IVsSolution4>();
            map.QueryService<SVsUIShell>().As<IVsUIShell4>();
        }
    } // class ExposeDevTenVsServices

    public static class VsServiceMapEx
    {
        [NotNull]
        public static VsServiceProviderComponentContainer.VsServiceMap Mef<TMefInterface>([NotNull] this VsServiceProviderComponentContainer.VsServiceMap thіs)
            where TMefInterface : class
        {
            // An extension method can be called on a null reference, so the receiver is checked
            // explicitly.
            if (thіs == null)
                throw new ArgumentNullException("thіs");

            // The lambda resolves the component model and the requested MEF interface only when
            // the wrapper invokes it, not at registration.
            return thіs.Wrapper<TMefInterface>(() => thіs.VsServiceProvider.GetService<Microsoft.VisualStudio.ComponentModelHost.SComponentModel, IComponentModel>().GetService<TMefInterface>(), VsServiceProviderComponentContainer.VsServiceMap.LazyOptions.LazyOnly);
        }
    }
}
