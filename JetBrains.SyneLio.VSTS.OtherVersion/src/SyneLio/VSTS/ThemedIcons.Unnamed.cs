/*
 * Declares five icon classes, each nested in UnnamedThemedIcons and pairing a CompiledIconClass
 * attribute with a static Id. The attribute and the Id on each class name the same resource path,
 * index and icon name. TfsProject is the icon the options page uses.
 */
using JetBrains.UI.Icons.CompiledIcons;

namespace JetBrains.SyneLio.VSTS
{
  public sealed class UnnamedThemedIcons
  {
    /// <summary>
    /// Indices do not follow declaration order: TfsProject uses 4, TfsQuery 3 and TfsWorkItems 2,
    /// so each entry is identified by its index together with its name.
    /// </summary>
    [CompiledIconClass("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 0, "TfsNotes")]
    public sealed class TfsNotes : CompiledIconClass
    {
      /// <summary>
      /// Repeats the attribute's resource path, index and name; a change to one must be mirrored in
      /// the other so both refer to the same icon.
      /// </summary>
      public static JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 0, "TfsNotes");
    }
    
    [CompiledIconClass("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 1, "TfsPolicies")]
    public sealed class TfsPolicies : CompiledIconClass
    {
      public static JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 1, "TfsPolicies");
    }
    
    [CompiledIconClass("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 4, "TfsProject")]
    public sealed class TfsProject : CompiledIconClass
    {
      public static JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 4, "TfsProject");
    }
    
    [CompiledIconClass("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 3, "TfsQuery")]
    public sealed class TfsQuery : CompiledIconClass
    {
      public static JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 3, "TfsQuery");
    }
    
    [CompiledIconClass("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 2, "TfsWorkItems")]
    public sealed class TfsWorkItems : CompiledIconClass
    {
      public static JetBrains.UI.Icons.IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.9.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 2, "TfsWorkItems");
    }
  }
}
