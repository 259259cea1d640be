/*
 * Describes the host product to Visual Studio: optional images for the splash screen and extension
 * manager preview, and a marker type provider GUID.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Application;

namespace JetBrains.VsIntegration.Customization
{
  public interface IVsApplicationDescriptor : IApplicationDescriptor, IProductNameAndVersion
  {
    [CanBeNull]
    Image BmpForVsSplashScreen { get; }

    [CanBeNull]
    Image ProductPreviewExtensionManager { get; }

    Guid VsMarkerTypeProviderGuid { get; }
  }
}
