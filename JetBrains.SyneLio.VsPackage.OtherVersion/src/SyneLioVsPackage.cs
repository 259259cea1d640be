using JetBrains.VsIntegration.Package;
using System;
using System.Runtime.InteropServices;

namespace JetBrains.SyneLio.Product.VisualStudio.Customization
{
    /// <summary>
    ///   This is the main package class to be consumed directly by VSIXPackaging.
    /// </summary>
    [ComVisible(true)] // so that VS sees it
    [Guid("a2533ab8-712f-4f32-9c30-ea751aee885c")]
    public class SyneLioVsPackage : VsPackage
    {
        /// <summary>
        /// The descriptor is named by its full assembly-qualified string, so a version or key
        /// change must be mirrored here.
        /// </summary>
        public SyneLioVsPackage()
            : base(
                "JetBrains.SyneLio.VsPackage.SyneLioApplicationDescriptor, JetBrains.SyneLio.VsPackage, Version=7.1.646.137, Culture=neutral, PublicKeyToken=1010a0d8d6380325",
                typeof (JetBrains_VsIntegration_PersistableView_VsPersistableViewEditorFactory),
                typeof (VsToolWindowIconResourceIds),
                typeof (VsCtoData))
        {
            // Resource id of the About box logo icon; it must match an icon resource in the
            // package.
            IdIcoLogoForAboutbox = 241;
        }
    }
}
