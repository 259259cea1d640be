using System.Drawing;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// Represents a manager of dotted themed icons
  /// </summary>
  public interface IThemedIconManager
  {
    /// <summary>
    /// Current icon theme
    /// </summary>
    [NotNull]
    IProperty<IconTheme> CurrentIconTheme
    { get; }

    /// <summary>
    /// No contract for null is declared here, unlike the other members.
    /// </summary>
    ThemedIconManagerIcons Icons
    { get; }

    /// <summary>
    /// Returns raw representation of themed icon manager
    /// </summary>
    /// <remarks><see cref="IThemedIconManagerRawApi"/> contains type agnostic (therefore not strict and a bit dirty) API </remarks>
    [NotNull]
    IThemedIconManagerRawApi GetRawApi();
  }

  /// <summary>
  /// Per icon theme icon cache
  /// </summary>
  public interface IThemedIconManagerPerThemeCache
  {
    /// <summary>
    /// Gets cached or creates WPF renderable ImageSource: <see cref="ImageSource"/>
    /// </summary>
    /// <param name="iconid">icon to get themed image of</param>
    /// <remarks>May return non-frozen image source that can be modified from UI thread only. 
    /// Use <see cref="GetIconGdipBitmap"/> for thread-safe image retrieval</remarks>
    [NotNull]
    ImageSource GetIconImageSource([NotNull] IconId iconid);

    /// <summary>
    /// Gets cached or creates <see cref="Bitmap"/> of required themed icon
    /// </summary>
    /// <param name="id">icon to get themed image of</param>
    /// <param name="resolution">bitmap resolution</param>
    [NotNull]
    Bitmap GetIconGdipBitmap([NotNull] IconId id, RasterizationResolution resolution);

    /// <summary>
    /// Try to get cached image source
    /// </summary>
    /// <param name="id">id to get image for</param>
    /// <returns>image source as such</returns>
    [CanBeNull]
    ImageSource TryGetIconImageSource([NotNull] IconId id);
  }

  /// <summary>
  /// Base interface for any <see cref="IThemedIconManager"/> interface cluster
  /// </summary>
  public interface IThemedIconManagerRawApi
  {
    /// <summary>
    /// Gets cached or creates <see cref="Bitmap"/> of required themed icon
    /// </summary>
    /// <param name="id">icon to get themed image of</param>
    /// <param name="resolution">bitmap resolution</param>
    /// <remarks>Requires <paramref name="resolution"/> to be resolved, to choose right image of suitable dpi non-existing image resolution</remarks>
    [NotNull]
    Bitmap GetIconGdipBitmap([NotNull] IconId id, RasterizationResolution resolution);

    /// <summary>
    /// Gets <see cref="Bitmap"/> of required themed icon as property updatable on theme changing. 
    /// Method <b>does not</b> force icon (bitmap) of given theme take place in some cache (it is only reference is cached)
    /// </summary>
    /// <param name="iconId">icon to get themed image of</param>
    /// <param name="resolution">bitmap resolution</param>
    /// <remarks>Requires <paramref name="resolution"/> to be resolved, to choose right image of suitable dpi non-existing image resolution</remarks>
    [NotNull]
    IProperty<Bitmap> GetIconGdipBitmapLive([NotNull] IconId iconId, RasterizationResolution resolution);

    /// <summary>
    /// Gets cached or creates WPF renderable ImageSource: <see cref="ImageSource"/>
    /// </summary>
    /// <param name="id">icon to get themed image of</param>
    /// <remarks>May return non-frozen image source that can be modified from UI thread only. 
    /// Use <see cref="GetIconGdipBitmap"/> for thread-safe image retrieval</remarks>
    [NotNull]
    ImageSource GetIconImageSource([NotNull] IconId id);

    /// <summary>
    /// Gets <see cref="ImageSource"/> of required themed icon as property updatable on theme changing
    /// Method <b>does not</b> force icon (image source) of given theme take place in some cache (it is only reference is cached) 
    /// </summary>
    /// <param name="iconId">icon to get themed image of</param>
    [NotNull]
    IProperty<ImageSource> GetIconImageSourceLive([NotNull] IconId iconId);

    /// <summary>
    /// Try to get cached image source
    /// </summary>
    /// <param name="id">id to get image for</param>
    /// <returns>image source as such</returns>
    [CanBeNull]
    ImageSource TryGetIconImageSource([NotNull] IconId id);
  }

  /// <summary>
  /// Represents a raster resolution, where raster images can be rendered
  /// </summary>
  public enum RasterizationResolution
  {
    /// <summary>
    /// 96dpi resolution; device independent rasterization resolution. Widely accepted resolution, where icons were designed
    /// </summary>
    DeviceIndependent96dpi,
    /// <summary>
    /// Should never be explicitly passed when requesting raster images.
    /// </summary>
    NotSure = DeviceIndependent96dpi,
    /// <summary>
    /// Current screen resolution. Recognizes of horizontal or vertical resolution
    /// </summary>
    ScreenResolution
  }
}
