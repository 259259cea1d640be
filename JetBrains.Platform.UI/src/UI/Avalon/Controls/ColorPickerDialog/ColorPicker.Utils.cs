/*
 * Converts between RGB vectors and color-space coordinates, packs colors into integers, and maps
 * between color axes and 2D palette positions. Colors are Vector3D values with each component
 * expected in 0..1, scaled to bytes only when a Color or packed pixel is produced. Two
 * I3DColorSpace implementations share one contract. HSBColorSpace converts to and from hue,
 * saturation and brightness. RGBColorSpace passes vectors through unchanged. Both give the pair of
 * axes shown on the palette for a chosen lead axis, and a packed pixel colour for any point along
 * one axis.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Media3D;
using JetBrains.UI.Avalon.Controls;
using JetBrains.UI.Avalon.Controls.ColorPickerDialog;
using JetBrains.Util;
using Point = System.Windows.Point;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  public static class ColorPickerUtis
  {

    /// <summary>
    /// Axis 0 gives X and 1 gives Y; any other value, including negative or out-of-range ones,
    /// falls through to Z.
    /// </summary>
    public static Vector3D GetUnitVector(int axis)
    {
      if (axis == 0)
        return new Vector3D(1, 0, 0);
      if (axis == 1)
        return new Vector3D(0, 1, 0);
      return new Vector3D(0, 0, 1);
    }

    /// <summary>
    /// Packs as 0xAARRGGBB with alpha fixed at 255, which is blue-green-red-alpha byte order in
    /// little-endian memory; e.g. (1, 0.5, 0) gives x=255, y=Math.Round(127.5)=128 (ties round to
    /// even), z=0, so 0xFFFF8000.
    /// </summary>
    public static uint ToBgr32(this Vector3D vector)
    {
      var x = (byte)Math.Round(vector.X * 255);
      var y = (byte)Math.Round(vector.Y * 255);
      var z = (byte)Math.Round(vector.Z * 255);
      return (uint)(z | (y << 8) | (x << 16) | (255U << 24));
    }

    public static Color ToColor(this Vector3D vector)
    {
      return Color.FromArgb(255, (byte)Math.Round(vector.X * 255), (byte)Math.Round(vector.Y * 255),
                            (byte)Math.Round(vector.Z * 255));
    }

    /// <summary>
    /// Alpha is a 0..1 fraction like the colour components, so an opacity of 0.5 becomes alpha byte
    /// 128.
    /// </summary>
    public static Color ToColor(this Vector3D vector, double alpha)
    {
      return Color.FromArgb((byte)Math.Round(255 * alpha), (byte)Math.Round(vector.X * 255), (byte)Math.Round(vector.Y * 255),
                            (byte)Math.Round(vector.Z * 255));
    }

    public static Vector3D ToVector3(this Color color)
    {
      return new Vector3D(color.R / 255.0, color.G / 255.0, color.B / 255.0);
    }

    /// <summary>
    /// Scatters rather than gathers: item i of properties goes to slot indeces[i], so the result
    /// has the length of indeces, and a repeated index leaves some slot at default(T).
    /// </summary>
    public static T[] Swizzle<T>(int[] indeces, params T[] properties)
    {
      var array = new T[indeces.Length];
      for (int i = 0; i < indeces.Length; i++)
      {
        array[indeces[i]] = properties[i];
      }

      return array;
    }

    public static int[] PaletteToAxisIndeces(Pair<int, int> mapping, int leadAxisIndex)
    {
      return new[] {mapping.First, mapping.Second, leadAxisIndex};
    }

    /// <summary>
    /// Inverts the palette-to-axis order; e.g. mapping (1, 2) with lead 0 gives [1, 2, 0], and the
    /// scatter gives [2, 0, 1], so axis 0 sits at palette slot 2 and axes 1 and 2 at slots 0 and 1.
    /// </summary>
    public static int[] AxisToPalleteIndeces(Pair<int, int> mapping, int leadAxisIndex)
    {
      var palette2Axis = PaletteToAxisIndeces(mapping, leadAxisIndex);
      return Swizzle(palette2Axis, 0, 1, 2);
    }
  }

  /// <summary>
  /// Coordinates are X = hue as a fraction of a full turn, Y = saturation and Z = brightness, each
  /// in 0..1.
  /// </summary>
  public class HSBColorSpace : I3DColorSpace
  {
    /// <summary>
    /// Axis 0 sweeps hue u at full saturation and brightness; axis 1 sweeps saturation u at hue v
    /// with brightness rising from 0.5 to 1; axis 2 sweeps brightness u at hue v and full
    /// saturation.
    /// </summary>
    public uint AxisRgbGradient(int axis, double u, double v)
    {
      if (axis == 0)
        return SpaceToRgb(new Vector3D(u, 1.0, 1)).ToBgr32();

      if (axis == 1)
        return SpaceToRgb(new Vector3D(v, u, u / 2 + 0.5)).ToBgr32();

      return SpaceToRgb(new Vector3D(v, 1.0, u)).ToBgr32();
    }

    /// <summary>
    /// Returns the two axes other than the lead one, lower index first.
    /// </summary>
    public Pair<int, int> Get2DProjectionAxisMapping(int leadAxis)
    {
      if (leadAxis == 0)
        return Pair.Of(1, 2);

      if (leadAxis == 1)
        return Pair.Of(0, 2);

      return Pair.Of(0, 1);
    }

    public Vector3D RgbToSpace(Vector3D v)
    {
      double r = v.X;
      double g = v.Y;
      double b = v.Z;

      double max = Math.Max(r, Math.Max(g, b));
      double min = Math.Min(r, Math.Min(g, b));

      double h = 0;

      // Hue in degrees from whichever channel is largest; the +360 branch keeps red-dominant
      // colours with blue above green inside 0..360. E.g. (1, 0.5, 0) gives 60*0.5/1 = 30 degrees.
      if (max == min)
        h = 0;
      else if (max == r && g >= b)
        h = 60 * (g - b) / (max - min);
      else if (max == r && g < b)
        h = 60 * (g - b) / (max - min) + 360;
      else if (max == g)
        h = 60 * (b - r) / (max - min) + 120;
      else if (max == b)
        h = 60 * (r - g) / (max - min) + 240;

      // Black gets saturation 0 so the division by max never sees zero; greys also end with 0
      // because min equals max.
      var s = max == 0 ? 0 : 1 - min / max;

      return new Vector3D(h / 360, s, max);
    }


    public Vector3D SpaceToRgb(Vector3D v)
    {
      double h = v.X * 360;
      double s = v.Y;
      double b = v.Z;

      double r = 0;
      double g = 0;
      double bb = 0;

      if (s == 0)
      {
        double t = b;
        r = t;
        g = t;
        bb = t;
      }
      else
      {
        // Hue 360 (X = 1) gives sector 6, which the clamp folds into sector 5 with fraction 1;
        // then q equals p and the result is pure red, the same as hue 0.
        double sector = h / 60;
        int sectorIndex = (int)Math.Floor(sector);
        sectorIndex = sectorIndex.Clamp(0, 5);

        // p, q and t are the lowest, falling and rising channel values in the sector; e.g.
        // (30/360, 1, 1) gives sector 0.5, p=0, t=0.5, so RGB (1, 0.5, 0).
        double p = b * (1 - s);
        double q = b * (1 - s * (sector - sectorIndex));
        double t = b * (1 - s * (1 - (sector - sectorIndex)));

        switch (sectorIndex)
        {
          case 0:
            r = b;
            g = t;
            bb = p;
            break;
          case 1:
            r = q;
            g = b;
            bb = p;
            break;
          case 2:
            r = p;
            g = b;
            bb = t;
            break;
          case 3:
            r = p;
            g = q;
            bb = b;
            break;
          case 4:
            r = t;
            g = p;
            bb = b;
            break;
          case 5:
            r = b;
            g = p;
            bb = q;
            break;
        }
      }

      return new Vector3D(r, g, bb);
    }
  }

  /// <summary>
  /// RGB coordinates are the colour itself, so both conversions return their input and each axis
  /// gradient is a ramp of one channel from black.
  /// </summary>
  public class RGBColorSpace : I3DColorSpace
  {
    public uint AxisRgbGradient(int axis, double u, double v)
    {
      if (axis == 0)
        return new Vector3D(u, 0, 0).ToBgr32();

      if (axis == 1)
        return new Vector3D(0, u, 0).ToBgr32();

      return new Vector3D(0, 0, u).ToBgr32();
    }

    public Pair<int, int> Get2DProjectionAxisMapping(int leadAxis)
    {
      if (leadAxis == 0)
        return Pair.Of(1, 2);

      if (leadAxis == 1)
        return Pair.Of(0, 2);

      return Pair.Of(0, 1);
    }

    public Vector3D RgbToSpace(Vector3D v)
    {
      return v;
    }

    public Vector3D SpaceToRgb(Vector3D v)
    {
      return v;
    }
  }
}
