using System;
using System.Drawing;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// One icon of a themed icon manager: gets its images from the manager's raw API, either as they are in the
  /// current theme or as live properties that follow theme changes.
  /// </summary>
  public class ThemedIconLoader
  {
    [NotNull] private readonly IconId myIconId;
    [NotNull] private readonly IThemedIconManager myThemedIconManager;

    public ThemedIconLoader([NotNull] IconId iconid, [NotNull] IThemedIconManager themedIconManager)
    {
      if (iconid == null) throw new ArgumentNullException("iconid");
      if (themedIconManager == null) throw new ArgumentNullException("themedIconManager");
      myIconId = iconid;
      myThemedIconManager = themedIconManager;
    }

    [NotNull]
    public IconId IconId
    {
      get { return myIconId; }
    }

    [NotNull]
    public IThemedIconManager ThemedIconManager
    {
      get { return myThemedIconManager; }
    }

    /// <summary>
    /// The bitmap in the current theme, at 96 dpi.
    /// </summary>
    [NotNull]
    public Bitmap CurrentGdipBitmap96
    {
      get { return myThemedIconManager.GetRawApi().GetIconGdipBitmap(myIconId, RasterizationResolution.DeviceIndependent96dpi); }
    }

    /// <summary>
    /// The bitmap at 96 dpi, changing with the theme.
    /// </summary>
    [NotNull]
    public IProperty<Bitmap> LiveGdipBitmap96
    {
      get { return myThemedIconManager.GetRawApi().GetIconGdipBitmapLive(myIconId, RasterizationResolution.DeviceIndependent96dpi); }
    }

    /// <summary>
    /// The image source in the current theme.
    /// </summary>
    [NotNull]
    public ImageSource CurrentImageSource
    {
      get { return myThemedIconManager.GetRawApi().GetIconImageSource(myIconId); }
    }

    /// <summary>
    /// The image source, changing with the theme.
    /// </summary>
    [NotNull]
    public IProperty<ImageSource> LiveImageSource
    {
      get { return myThemedIconManager.GetRawApi().GetIconImageSourceLive(myIconId); }
    }
  }
}
