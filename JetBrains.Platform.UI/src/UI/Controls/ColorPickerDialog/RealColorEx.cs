/*
 * Converts between Vector3D colors, System.Drawing colors and a four-double tuple that holds alpha
 * first and then the three components.
 */
using System.Drawing;
using System.Windows.Media.Media3D;
using JetBrains.Util;
using SystemColor = System.Drawing.Color;

namespace JetBrains.UI.Controls.ColorPickerDialog
{
  public static class RealColorEx
  {
    public static JetTuple<double, double, double, double> ToRealColor(this Vector3D rgb, double alpha)
    {
      return new JetTuple<double, double, double, double>(alpha, rgb.X, rgb.Y, rgb.Z);
    }

    public static JetTuple<double, double, double, double> ToRealColor(double alpha, double x, double y, double z)
    {
      return new JetTuple<double, double, double, double>(alpha, x, y, z);
    }

    /// <summary>
    /// Drops alpha, the tuple's first item, and keeps the three components in order.
    /// </summary>
    public static Vector3D ToVector3(this JetTuple<double, double, double, double> c)
    {
      return new Vector3D(c.B, c.C, c.D);
    }

    public static JetTuple<double, double, double, double> ToRealColor(this SystemColor c)
    {
      // Each byte channel is scaled to 0 through 1; for example, R = 255 gives 1.0 and 128 gives
      // about 0.502.
      return ToRealColor(c.A / 255d, c.R / 255d, c.G / 255d, c.B / 255d);
    }
  }
}
