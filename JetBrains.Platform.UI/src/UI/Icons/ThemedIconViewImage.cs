using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// An image of a themed icon that follows theme changes. Its two attached properties carry, on any element a
  /// themed icon is applied to (see <see cref="ThemedIconExtension"/>), the icon manager found in the resources
  /// and the icon's live image source.
  /// </summary>
  public class ThemedIconViewImage : Image
  {
    /// <summary>
    /// The themed icon manager, taken by resource reference from <see cref="ThemedIconManagerResourceKey.Key"/>.
    /// </summary>
    public static readonly DependencyProperty ThemedIconsManagerProperty =
      DependencyProperty.RegisterAttached("ThemedIconsManager", typeof(IThemedIconManager), typeof(ThemedIconViewImage), new FrameworkPropertyMetadata(null));

    /// <summary>
    /// The live image source of the icon, bound through the manager.
    /// </summary>
    public static readonly DependencyProperty LiveImageSourceProperty =
      DependencyProperty.RegisterAttached("LiveImageSource", typeof(IProperty<ImageSource>), typeof(ThemedIconViewImage), new FrameworkPropertyMetadata(null));

    public ThemedIconViewImage([NotNull] IconId iconid)
    {
      if (iconid == null)
        throw new ArgumentNullException("iconid");

      // Shown at the icon's own size.
      Stretch = Stretch.None;
      ThemedIconExtension.ApplyTo(this, SourceProperty, iconid, null);
    }
  }
}
