/*
 * Declares five icon classes, each pointing at one entry of a shared compiled XAML resource by
 * index and name. Each one exposes a static Id built from the same resource path, index and name
 * that its CompiledIconClass attribute gives.
 */
namespace JetBrains.SyneLio.VSTS
{
  using JetBrains.UI.Icons;
  using JetBrains.UI.Icons.CompiledIcons;

  public sealed class UnnamedThemedIcons
  {
    /// <summary>
    /// Index 1 in the resource; the indices do not follow the order of these declarations.
    /// </summary>
    [CompiledIconClass("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 1, "TfsNotes")]
    public sealed class TfsNotes : CompiledIconClass
    {
      /// <summary>
      /// Id repeats the attribute's path, index and name for this entry, so the two stay in step if
      /// either is edited.
      /// </summary>
      public static IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 1, "TfsNotes");
    }

    [CompiledIconClass("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 2, "TfsPolicies")]
    public sealed class TfsPolicies : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 2, "TfsPolicies");
    }

    /// <summary>
    /// TfsProject holds index 0 even though it is declared third.
    /// </summary>
    [CompiledIconClass("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 0, "TfsProject")]
    public sealed class TfsProject : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 0, "TfsProject");
    }

    [CompiledIconClass("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 3, "TfsQuery")]
    public sealed class TfsQuery : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 3, "TfsQuery");
    }

    /// <summary>
    /// TfsWorkItems holds index 4, the highest of the five entries.
    /// </summary>
    [CompiledIconClass("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 4, "TfsWorkItems")]
    public sealed class TfsWorkItems : CompiledIconClass
    {
      public static IconId Id = new CompiledIconId("JetBrains.SyneLio.VSTS.8.0;component/resources/ThemedIcons.Unnamed.Generated.Xaml", 4, "TfsWorkItems");
    }

  }

}
