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
    /// The top of the hue, lightness and saturation scales of <see cref="RGBtoHLS"/> (the Windows
    /// colour dialog's scale): each goes from 0 to MaxHLS.
    /// </summary>
    public const int MaxHLS = 240;

    /// <summary>
    /// The colour as a Win32 COLORREF: red in the low byte, then green, then blue.
    /// </summary>
    public static int RGB(System.Drawing.Color color)
    {
      return color.R | (color.G << 8) | (color.B << 16);
    }

    /// <summary>
    /// Hue, lightness and saturation of a COLORREF on the 0..<see cref="MaxHLS"/> scale; a grey
    /// has saturation 0 and the hue two thirds of the scale.
    /// </summary>
    public static void RGBtoHLS(int rgb, out byte h, out byte l, out byte s)
    {
      const int maxRGB = 255;
      int r = rgb & 0xFF, g = (rgb >> 8) & 0xFF, b = (rgb >> 16) & 0xFF;
      int max = Math.Max(r, Math.Max(g, b)), min = Math.Min(r, Math.Min(g, b));
      int lightness = ((max + min) * MaxHLS + maxRGB) / (2 * maxRGB);
      l = (byte) lightness;
      if (max == min)
      {
        s = 0;
        h = (byte) (MaxHLS * 2 / 3);
        return;
      }
      int delta = max - min;
      s = (byte) (lightness <= MaxHLS / 2
        ? (delta * MaxHLS + (max + min) / 2) / (max + min)
        : (delta * MaxHLS + (2 * maxRGB - max - min) / 2) / (2 * maxRGB - max - min));
      int rDelta = ((max - r) * (MaxHLS / 6) + delta / 2) / delta;
      int gDelta = ((max - g) * (MaxHLS / 6) + delta / 2) / delta;
      int bDelta = ((max - b) * (MaxHLS / 6) + delta / 2) / delta;
      int hue = r == max ? bDelta - gDelta : g == max ? MaxHLS / 3 + rDelta - bDelta : 2 * MaxHLS / 3 + gDelta - rDelta;
      if (hue < 0) hue += MaxHLS;
      if (hue >= MaxHLS) hue -= MaxHLS;
      h = (byte) hue;
    }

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
    /// A foreground readable on the background: when the luminances (0..1) of the two differ by less than
    /// <paramref name="min_gamma"/>, the foreground is mixed towards black (on a light background) or white (on a
    /// dark one) until they differ by min_gamma; the mixing share is kept between <paramref name="min_deltaH"/> and
    /// <paramref name="max_deltaH"/>, so some of the foreground's hue always stays. A contrasting foreground is
    /// returned as it is.
    /// </summary>
    public static System.Drawing.Color GetContastedForeground(System.Drawing.Color background, System.Drawing.Color foreground, double min_gamma, double min_deltaH, double max_deltaH)
    {
      double yBack = Luminance(background), yFore = Luminance(foreground);
      if (Math.Abs(yFore - yBack) >= min_gamma)
        return foreground;
      bool darken = yBack >= 0.5;
      var target = darken ? System.Drawing.Color.Black : System.Drawing.Color.White;
      double yGoal = darken ? yBack - min_gamma : yBack + min_gamma;
      double yTarget = darken ? 0 : 1;
      double share = yTarget == yFore ? 1 : (yGoal - yFore) / (yTarget - yFore);
      share = Math.Min(Math.Max(share, min_deltaH), max_deltaH);
      return Mix(foreground, System.Drawing.Color.FromArgb(foreground.A, target), share);
    }

    private static double Luminance(System.Drawing.Color color)
    {
      return (0.299 * color.R + 0.587 * color.G + 0.114 * color.B) / 255;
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
