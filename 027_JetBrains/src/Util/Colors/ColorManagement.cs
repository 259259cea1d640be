using System;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JetBrains.Annotations;

namespace JetBrains.Util.Colors
{
  /// <summary>
  /// Colour arithmetic: mixing two colours, and monochrome (grey or tinted) versions of colours and bitmaps by
  /// their luminance (0.299 R + 0.587 G + 0.114 B), alpha kept.
  /// </summary>
  public static class ColorManagement
  {
    /// <summary>
    /// The colour <paramref name="factor"/> of the way from <paramref name="a"/> to <paramref name="b"/>, alpha
    /// included: factor 0 gives a, 1 gives b, 0.5 the average.
    /// </summary>
    public static System.Drawing.Color Mix(System.Drawing.Color a, System.Drawing.Color b, double factor)
    {
      return System.Drawing.Color.FromArgb(
        MixChannel(a.A, b.A, factor), MixChannel(a.R, b.R, factor), MixChannel(a.G, b.G, factor), MixChannel(a.B, b.B, factor));
    }

    /// <summary>
    /// The tone of <paramref name="colorMonochrome"/> at the luminance of <paramref name="color"/>: white gives
    /// colorMonochrome itself, black gives black; the alpha of <paramref name="color"/> is kept.
    /// </summary>
    public static Color MakeMonochrome(Color color, Color colorMonochrome)
    {
      double luminance = Luminance(color.R, color.G, color.B) / 255.0;
      return Color.FromArgb(color.A, ToByte(colorMonochrome.R * luminance), ToByte(colorMonochrome.G * luminance), ToByte(colorMonochrome.B * luminance));
    }

    /// <summary>
    /// A frozen grey version of the bitmap: each pixel becomes the grey of its luminance, alpha kept.
    /// </summary>
    [NotNull]
    public static BitmapSource MakeMonochrome([NotNull] BitmapSource bitmap)
    {
      if (bitmap == null) throw new ArgumentNullException("bitmap");

      BitmapSource bgra = bitmap.Format == PixelFormats.Bgra32 ? bitmap : new FormatConvertedBitmap(bitmap, PixelFormats.Bgra32, null, 0);
      int width = bgra.PixelWidth;
      int height = bgra.PixelHeight;
      int stride = width * 4;
      var pixels = new byte[stride * height];
      bgra.CopyPixels(pixels, stride, 0);

      // Bgra32 keeps blue, green, red, alpha in this order.
      for (int i = 0; i < pixels.Length; i += 4)
      {
        byte grey = ToByte(Luminance(pixels[i + 2], pixels[i + 1], pixels[i]));
        pixels[i] = grey;
        pixels[i + 1] = grey;
        pixels[i + 2] = grey;
      }

      var result = new WriteableBitmap(width, height, bitmap.DpiX, bitmap.DpiY, PixelFormats.Bgra32, null);
      result.WritePixels(new System.Windows.Int32Rect(0, 0, width, height), pixels, stride, 0);
      result.Freeze();
      return result;
    }

    private static double Luminance(byte r, byte g, byte b)
    {
      return 0.299 * r + 0.587 * g + 0.114 * b;
    }

    private static int MixChannel(byte a, byte b, double factor)
    {
      return ToByte(a + (b - a) * factor);
    }

    private static byte ToByte(double value)
    {
      return (byte)Math.Max(0, Math.Min(255, Math.Round(value)));
    }
  }
}
