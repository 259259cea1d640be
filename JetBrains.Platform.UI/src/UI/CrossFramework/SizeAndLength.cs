/*
 * Converts points, rectangles and sizes between System.Drawing values used by WinForms and WPF
 * values measured in 96-DPI device-independent units. Lengths are scaled by 96 divided by the
 * display DPI going to WPF and by the DPI divided by 96 going back, while methods ending in 96
 * copy coordinates unscaled. In ToAvalonSize and the integer conversions, MaxValue and infinity
 * both mean unbounded and map onto each other, and the integer conversions turn NaN into 0. The
 * three private helpers differ only in how the scaled value becomes an integer.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Util.Interop;
using Micro = System.Drawing;

namespace JetBrains.UI.CrossFramework
{
  public static class SizeAndLength
  {
    [Pure]
    public static Point ToAvalonPoint96(this Micro.Point value)
    {
      return new Point(value.X, value.Y);
    }

    [Pure]
    public static Point ToAvalonPoint96(this Micro.PointF value)
    {
      return new Point(value.X, value.Y);
    }

    [Pure]
    public static Rect ToAvalonRect96(this Micro.Rectangle value)
    {
      // The size goes through ToAvalonSize at 96 DPI so its scale factor is 1, yet an int.MaxValue
      // width or height still becomes infinity.
      return new Rect(value.Location.ToAvalonPoint96(), value.Size.ToAvalonSize(DpiResolution.DeviceIndependent96Dpi));
    }

    [Pure]
    public static Size ToAvalonSize(this Micro.SizeF value, DpiResolution resolution)
    {
      // Example: a width of 150 pixels at 144 DPI gives 150 / 144 * 96 = 100 WPF units.
      var width = value.Width == float.MaxValue ? double.PositiveInfinity : (double) value.Width/resolution.DpiX*DpiResolution.DeviceIndependent96DpiValue;
      var height = value.Height == float.MaxValue ? double.PositiveInfinity : (double) value.Height/resolution.DpiY*DpiResolution.DeviceIndependent96DpiValue;
      return new Size(width, height);
    }

    [Pure]
    public static Size ToAvalonSize(this Micro.Size value, DpiResolution resolution)
    {
      var width = value.Width == int.MaxValue ? double.PositiveInfinity : (double) value.Width/resolution.DpiX*DpiResolution.DeviceIndependent96DpiValue;
      var height = value.Height == int.MaxValue ? double.PositiveInfinity : (double) value.Height/resolution.DpiY*DpiResolution.DeviceIndependent96DpiValue;
      return new Size(width, height);
    }


    public static Micro.Point ToWinFormsPoint96(this Point value)
    {
      // The cast truncates toward zero, so 2.9 becomes 2 and -2.9 becomes -2.
      return new Micro.Point((int) value.X, (int) value.Y);
    }

    public static Micro.PointF ToWinFormsPointF96(this Point value)
    {
      return new Micro.PointF((float) value.X, (float) value.Y);
    }

    public static Micro.Rectangle ToWinFormsRectangle96(this Rect value)
    {
      return new Micro.Rectangle(
        value.Location.ToWinFormsPoint96(), value.Size.ToWinFormsSize(DpiResolution.DeviceIndependent96Dpi));
    }

    public static Micro.RectangleF ToWinFormsRectangleF96(this Rect value)
    {
      return new Micro.RectangleF(
        value.Location.ToWinFormsPointF96(), value.Size.ToWinFormsSizeF(DpiResolution.DeviceIndependent96Dpi));
    }

    public static Micro.Size ToWinFormsSize(this Vector value, DpiResolution resolution)
    {
      return ((Size)value).ToWinFormsSize(resolution);
    }

    public static Micro.Size ToWinFormsSize(this Size value, DpiResolution resolution)
    {
      return new Micro.Size(
        AvalonLengthToWinFormsLength_Floor(value.Width, resolution.DpiX),
        AvalonLengthToWinFormsLength_Floor(value.Height, resolution.DpiY));
    }

    public static Micro.Size ToWinFormsSizeCeiling(this Vector value, DpiResolution resolution)
    {
      return new Micro.Size(
        AvalonLengthToWinFormsLength_Ceiling(value.X, resolution.DpiX),
        AvalonLengthToWinFormsLength_Ceiling(value.Y, resolution.DpiY));
    }

    public static Micro.SizeF ToWinFormsSizeF(this Vector value, DpiResolution resolution)
    {
      // Unlike the integer conversions, infinity and NaN are not mapped here and come through as
      // float infinity and NaN.
      return new Micro.SizeF(
        (float) (value.X/DpiResolution.DeviceIndependent96DpiValue*resolution.DpiX),
        (float) (value.Y/DpiResolution.DeviceIndependent96DpiValue*resolution.DpiY));
    }

    public static Micro.SizeF ToWinFormsSizeF(this Size value, DpiResolution resolution)
    {
      return new Micro.SizeF(
        (float) (value.Width/DpiResolution.DeviceIndependent96DpiValue*resolution.DpiX),
        (float) (value.Height/DpiResolution.DeviceIndependent96DpiValue*resolution.DpiY));
    }

    public static Micro.Size ToWinFormsSizeRounded(this Size value, DpiResolution resolution)
    {
      return new Micro.Size(
        AvalonLengthToWinFormsLength_Round(value.Width, resolution.DpiX),
        AvalonLengthToWinFormsLength_Round(value.Height, resolution.DpiY));
    }


    static int AvalonLengthToWinFormsLength_Ceiling(double length, double dpi)
    {
      // Both positive and negative infinity give int.MaxValue.
      if (Double.IsInfinity(length))
        return int.MaxValue;

      if (Double.IsNaN(length))
        return 0;

      // Example: 100.2 units at 144 DPI is 150.3, which rounds up to 151 pixels.
      return (int)Math.Ceiling(length/DpiResolution.DeviceIndependent96DpiValue*dpi);
    }

    static int AvalonLengthToWinFormsLength_Floor(double length, double dpi)
    {
      if (Double.IsInfinity(length))
        return int.MaxValue;

      if (Double.IsNaN(length))
        return 0;

      // The int cast truncates toward zero, so 150.9 gives 150 and a negative length moves toward
      // zero rather than down.
      return (int) (length/DpiResolution.DeviceIndependent96DpiValue*dpi);
    }

    static int AvalonLengthToWinFormsLength_Round(double length, double dpi)
    {
      if (Double.IsInfinity(length))
        return int.MaxValue;

      if (Double.IsNaN(length))
        return 0;

      // Math.Round without a mode rounds halves to the nearest even number: 150.5 gives 150 and
      // 151.5 gives 152.
      return (int)Math.Round(length/DpiResolution.DeviceIndependent96DpiValue*dpi);
    }
  }
}
