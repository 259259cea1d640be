/*
 * Declares two icon identifiers, InvalidIcon and Placeholder, under one outer class, each nested
 * class pairing a CompiledIconClass attribute with a static Id built from the same path, integer
 * and name.
 */
namespace JetBrains.UI.Resources
{
  public sealed class SpecialThemedIcons
  {
    public SpecialThemedIcons()
    {
    }
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Special.ThemedIcons/ThemedIcons.Special.Generated.Xaml", 1, "InvalidIcon")]
    public sealed class InvalidIcon : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public InvalidIcon()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Special.ThemedIcons/ThemedIcons.Special.Generated.Xaml", 1, "InvalidIcon");
    }
    /// <summary>
    /// Placeholder takes integer 0 and InvalidIcon takes 1 under this group's own resource path, so
    /// sharing those integers with entries under a different path does not make them the same icon.
    /// </summary>
    [global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass("JetBrains.Platform.SyneLio.UI;component/resources/Special.ThemedIcons/ThemedIcons.Special.Generated.Xaml", 0, "Placeholder")]
    public sealed class Placeholder : global::JetBrains.UI.Icons.CompiledIcons.CompiledIconClass
    {
      public Placeholder()
      {
      }
      public static global::JetBrains.UI.Icons.IconId Id = new global::JetBrains.UI.Icons.CompiledIcons.CompiledIconId("JetBrains.Platform.SyneLio.UI;component/resources/Special.ThemedIcons/ThemedIcons.Special.Generated.Xaml", 0, "Placeholder");
    }
  }
}
