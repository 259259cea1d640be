using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;
namespace JetBrains.SyneLio.RsIntegration
{
  /// <summary>
  /// Icons specified directly in a XAML document.
  /// </summary>
  public sealed class UnnamedThemedIcons
  {

    /// <summary>
    /// The path and index given here must match those in Id, or the attribute and the identifier
    /// point at different icons.
    /// </summary>
    [CompiledIconClass("JetBrains.SyneLio.RsIntegration;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 0, "ReSharper")]
    public sealed class ReSharper : CompiledIconClass
    {
      /// <summary>
      /// Used by the options page attribute to show an icon for the integration page.
      /// </summary>
      public static IconId Id = new CompiledIconId("JetBrains.SyneLio.RsIntegration;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 0, "ReSharper");
    }
  }
}
