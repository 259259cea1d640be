using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// GDI+ helpers over <see cref="ThemedIconLoader"/>. The "NotSure" forms are for callers that do not know the
  /// resolution they draw at; they take <see cref="RasterizationResolution.NotSure"/>.
  /// </summary>
  public static class ThemedIconLoaderEx
  {
    [NotNull]
    private static Bitmap CurrentGdipBitmap([NotNull] this ThemedIconLoader thіs, RasterizationResolution resolution)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      return thіs.ThemedIconManager.GetRawApi().GetIconGdipBitmap(thіs.IconId, resolution);
    }

    [NotNull]
    public static Bitmap CurrentGdipBitmapNotSure([NotNull] this ThemedIconLoader thіs)
    {
      return thіs.CurrentGdipBitmap(RasterizationResolution.NotSure);
    }

    [NotNull]
    public static IProperty<Bitmap> LiveGdipBitmapNotSure([NotNull] this ThemedIconLoader thіs)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      return thіs.ThemedIconManager.GetRawApi().GetIconGdipBitmapLive(thіs.IconId, RasterizationResolution.NotSure);
    }

    /// <summary>
    /// The size of the icon's bitmap at the given resolution.
    /// </summary>
    public static Size MeasureGdip([NotNull] this ThemedIconLoader thіs, RasterizationResolution resolution)
    {
      return thіs.CurrentGdipBitmap(resolution).Size;
    }

    public static Size MeasureGdip([NotNull] this ThemedIconLoader thіs)
    {
      return thіs.MeasureGdip(RasterizationResolution.NotSure);
    }

    /// <summary>
    /// Paints the icon's bitmap centred in the bounds, scaled down if it does not fit.
    /// </summary>
    public static void PaintGdip([NotNull] this ThemedIconLoader thіs, [NotNull] Graphics g, Rectangle bounds, RasterizationResolution resolution)
    {
      if (g == null) throw new ArgumentNullException("g");
      Bitmap bitmap = thіs.CurrentGdipBitmap(resolution);
      g.DrawImage(bitmap, Rects.AlignCenterAndDownscale(bitmap.Size, bounds));
    }

    public static void PaintGdip([NotNull] this ThemedIconLoader thіs, [NotNull] Graphics g, Rectangle bounds)
    {
      thіs.PaintGdip(g, bounds, RasterizationResolution.NotSure);
    }
  }
}
