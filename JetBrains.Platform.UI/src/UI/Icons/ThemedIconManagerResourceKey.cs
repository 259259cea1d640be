using System.Windows;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// The resource key under which the themed icon manager is published in resource dictionaries; themed icons in
  /// XAML find their manager through it.
  /// </summary>
  public static class ThemedIconManagerResourceKey
  {
    public static readonly ResourceKey Key = new ComponentResourceKey(typeof(ThemedIconManagerResourceKey), "ThemedIconManager");
  }
}
