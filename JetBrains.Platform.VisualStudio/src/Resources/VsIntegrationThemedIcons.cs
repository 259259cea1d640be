/*
 * Declares a compiled icon class and a static IconId for it, both built from the same compiled
 * XAML resource path, index and name, so code can refer to the icon by Id.
 */
using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;

namespace JetBrains.VsIntegration.Resources
{
  public sealed class VsIntegrationThemedIcons
  {
    [CompiledIconClass("JetBrains.Platform.SyneLio.VisualStudio.Core;component/resources/VsIntegrationThemedIcons/ThemedIcons.VsIntegration.Generated.Xaml", 0, "ProductSuspended")]
    public sealed class ProductSuspended : CompiledIconClass
    {
      public ProductSuspended() : base()
      {
      }
      public static IconId Id = new CompiledIconId("JetBrains.Platform.SyneLio.VisualStudio.Core;component/resources/VsIntegrationThemedIcons/ThemedIcons.VsIntegration.Generated.Xaml", 0, "ProductSuspended");
    }
  }
}
