using JetBrains.UI.Icons;
using JetBrains.UI.Icons.CompiledIcons;

namespace JetBrains.SyneLio.Coverage.UnnamedThemedIcons
{
  /// <summary>
  /// The coverage icon (a blank placeholder: no icon pack is shipped); the path and index in the attribute match
  /// those in Id.
  /// </summary>
  [CompiledIconClass("JetBrains.SyneLio.Coverage;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 0, "Cover")]
  public sealed class Cover : CompiledIconClass
  {
    /// <summary>
    /// Used by the dotCover options page attribute.
    /// </summary>
    public static IconId Id = new CompiledIconId("JetBrains.SyneLio.Coverage;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 0, "Cover");
  }
}
