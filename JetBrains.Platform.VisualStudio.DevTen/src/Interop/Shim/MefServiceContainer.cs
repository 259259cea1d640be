/*
 * Presents an existing MEF component model as a separate IComponentModel object, passing every
 * catalog, service and extension request through unchanged, so callers see exactly what the
 * wrapped model returns or throws.
 */
using System.Collections.Generic;
using System.ComponentModel.Composition;
using System.ComponentModel.Composition.Hosting;
using System.ComponentModel.Composition.Primitives;
using Microsoft.VisualStudio.ComponentModelHost;

namespace JetBrains.VsIntegration.DevTen.Interop.Shim
{
    /// <summary>
    /// Implements IComponentModel by forwarding every member to myComponentModel.
    /// </summary>
    public class MefServiceContainer : IComponentModel
    {
        /// <summary>
        /// Every member dereferences this field; the constructor assigns it.
        /// </summary>
        private readonly IComponentModel myComponentModel;

        /// <summary>
        /// The argument is not checked, so a null component model fails with NullReferenceException
        /// only when a member is first called.
        /// </summary>
        public MefServiceContainer(IComponentModel componentModel)
        {
            myComponentModel = componentModel;
        }

        /// <summary>
        /// Members are explicit interface implementations, so they can be reached only through an
        /// IComponentModel reference, not through a MefServiceContainer variable.
        /// </summary>
        ComposablePartCatalog IComponentModel.GetCatalog(string catalogName)
        {
            return myComponentModel.GetCatalog(catalogName);
        }

        T IComponentModel.GetService<T>()
        {
            return myComponentModel.GetService<T>();
        }

        /// <summary>
        /// The wrapped model's sequence is returned as is, without copying or buffering.
        /// </summary>
        IEnumerable<T> IComponentModel.GetExtensions<T>()
        {
            return myComponentModel.GetExtensions<T>();
        }

        ComposablePartCatalog IComponentModel.DefaultCatalog
        {
            get { return myComponentModel.DefaultCatalog; }
        }

        ExportProvider IComponentModel.DefaultExportProvider
        {
            get { return myComponentModel.DefaultExportProvider; }
        }

        ICompositionService IComponentModel.DefaultCompositionService
        {
            get { return myComponentModel.DefaultCompositionService; }
        }
    }
}
