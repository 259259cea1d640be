/*
 * Caches one theme's images: image sources come from the id's owner and are frozen, and bitmaps
 * are rasterized from those image sources at the requested DPI and converted to GDI+. Failures are
 * logged as assertions, and placeholders are cached in place of failed images, so a failing icon
 * is resolved once per cache. TryGetIconImageSource resolves silently and returns null where the
 * other getters return placeholders.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.CrossFramework;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Icons
{
  public class ThemedIconManagerPerThemeCache : IThemedIconManagerPerThemeCache
  {
    private readonly IconTheme myTheme;
    private readonly ThemedIconManager.IconIdOwnersMap myIconOwners;
    private readonly OnError myOnerrorLogger;

    private readonly IDictionary<IconId, ImageSource> myCachedImages = new Dictionary<IconId, ImageSource>();
    private readonly IDictionary<IconId, Bitmap> myCachedBitmaps96 = new Dictionary<IconId, Bitmap>();
    private readonly IDictionary<IconId, Bitmap> myCachedBitmapsScreenDpi = new Dictionary<IconId, Bitmap>();


    public ThemedIconManagerPerThemeCache([NotNull] Lifetime lifetime, [NotNull] IconTheme theme, ThemedIconManager.IconIdOwnersMap iconowners, [NotNull] ILogger logger)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (theme == null) throw new ArgumentNullException("theme");
      if (logger == null) throw new ArgumentNullException("logger");

      myTheme = theme;
      myIconOwners = iconowners;
      // Logs failures as assertions instead of throwing, so getters can still return placeholders.
      myOnerrorLogger = OnError.LogAssertion(logger);
    }

    private Bitmap CreateRasterizedBitmapCore(IconId iconid, RasterizationResolution resolution)
    {
      // Goes through the image cache, so a failed source rasterizes the Avalon placeholder rather
      // than failing again.
      var source = GetIconImageSource(iconid);

      BitmapSource freezedbitmap;
      try
      {
        freezedbitmap = source.Rasterize(resolution.ToDpi());
      }
      catch (Exception exc)
      {
        myOnerrorLogger.Handle(new InvalidOperationException(
          string.Format("Failed to rasterize the icon image {0} in theme {1} for converting to GDIP format.",
            iconid.QuoteIfNeeded(), myTheme.QuoteIfNeeded()), exc));
        // The GDI+ placeholder returned here is cached by GetIconGdipBitmap, so rasterization is
        // not retried for this id and resolution.
        return IconPlaceholder.IconPlaceholderGdip;
      }

      try
      {
        return freezedbitmap.ToGdiPlusBitmap();
      }
      catch (Exception exc)
      {
        myOnerrorLogger.Handle(new InvalidOperationException(
          string.Format("Failed to convert the rasterized icon image {0} in theme {1} into GDIP format.",
            iconid.QuoteIfNeeded(), myTheme.QuoteIfNeeded()), exc));
        return IconPlaceholder.IconPlaceholderGdip;
      }
    }

    [CanBeNull]
    private ImageSource TryCreateImageSourceForIconCore([NotNull] IconId iconid, [NotNull] OnError onerror)
    {
      if (iconid == null) throw new ArgumentNullException("iconid");
      if (onerror == null) throw new ArgumentNullException("onerror");

      var provider = myIconOwners.TryGetOwner(iconid, onerror);
      if (provider == null) return null;

      ImageSource image = null;
      try
      {
        // An owner that throws is reported here, and execution falls through to the null check
        // below, so one failing call can report two errors.
        image = provider.TryGetImage(iconid, myTheme, this, onerror);
      }
      catch (Exception exc)
      {
        if (onerror != OnError.Ignore)
          onerror.Handle(new InvalidOperationException(string.Format("Problems in themed icon source {0} when getting themed image for {1} theme.", iconid.QuoteIfNeeded(), myTheme.QuoteIfNeeded()), exc));
        // ignore further, the missing image is handled below
      }

      if (image == null)
      {
        if (onerror != OnError.Ignore)
          onerror.Handle(new InvalidOperationException(string.Format("The themed icon {0} has failed to return the themed image for {1} theme.", iconid.QuoteIfNeeded(), myTheme.QuoteIfNeeded())));

        return null;
      }

      // Freezing makes the image read-only before it is cached and shared.
      return image.Freezed();
    }


    [NotNull]
    public ImageSource GetIconImageSource([NotNull] IconId iconid)
    {
      if (iconid == null) throw new ArgumentNullException("iconid");

      ImageSource image;
      myCachedImages.TryGetValue(iconid, out image);
      // A failed lookup stores the Avalon placeholder, so later calls get the placeholder from the
      // cache without asking the owner again.
      if (image == null)
      {
        myCachedImages[iconid] = image =
          TryCreateImageSourceForIconCore(iconid, myOnerrorLogger) ?? IconPlaceholder.IconPlaceholderAvalon;
      }

      return image;
    }

    [NotNull]
    public Bitmap GetIconGdipBitmap([NotNull] IconId id, RasterizationResolution resolution)
    {
      if (id == null) throw new ArgumentNullException("id");

      // Every resolution other than DeviceIndependent96dpi shares the screen-dpi cache.
      var bitmaps = resolution == RasterizationResolution.DeviceIndependent96dpi ? myCachedBitmaps96 : myCachedBitmapsScreenDpi;
      Bitmap bmp;
      bitmaps.TryGetValue(id, out bmp);
      if (bmp == null)
      {
        bitmaps[id] = bmp = CreateRasterizedBitmapCore(id, resolution);
      }

      return bmp;
    }

    [CanBeNull]
    public ImageSource TryGetIconImageSource([NotNull] IconId id)
    {
      if (id == null) throw new ArgumentNullException("id");

      ImageSource image;
      myCachedImages.TryGetValue(id, out image);
      // A cached placeholder records an earlier failure, so null is returned without asking the
      // owner again.
      if (ReferenceEquals(image, IconPlaceholder.IconPlaceholderAvalon))
        return null;

      // Errors are ignored here. Only a successfully created image overwrites the cache entry, so
      // a failure leaves any previous entry in place.
      image = TryCreateImageSourceForIconCore(id, OnError.Ignore);
      if (image != null)
        myCachedImages[id] = image;

      return ReferenceEquals(image, IconPlaceholder.IconPlaceholderAvalon) ? null : image;
    }
  }
}
