/*
 * Holds per-theme ARGB overrides keyed by ThemeColor and falls back to each color's default. It
 * converts stored bytes to GDI or WPF colors, fills a WPF resource dictionary with every known
 * color, and blends two theme colors with integer arithmetic. Every byte array is laid out as
 * alpha, red, green, blue.
 */
#region using

using System;
using System.Collections.Generic;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Util;
using MediaColor = System.Windows.Media.Color;
using DrawingColor = System.Drawing.Color;

#endregion

namespace JetBrains.UI.Components.Theming
{
  public class ColorTheme
  {
    readonly IDictionary<ThemeColor, byte[]> myARGBColors = new Dictionary<ThemeColor, byte[]>();

    [NotNull]
    public byte[] GetARGBColor(ThemeColor color)
    {
      // Colors without an override return their DefaultColor.
      if (myARGBColors.ContainsKey(color))
        return myARGBColors[color];
      return color.DefaultColor;
    }

    public void SetGDIColor(ThemeColor color, DrawingColor v)
    {
      byte[] array = new byte[] { v.A, v.R, v.G, v.B };
      SetRawColor(color, array);
    }

    /// <summary>
    /// The array is stored by reference and, when alpha is not allowed, its first byte is
    /// overwritten with 0xff, so the caller's array is changed as well.
    /// </summary>
    public void SetRawColor(ThemeColor color, byte[] argb)
    {
      if (!color.AlphaAllowed)
        argb[0] = 0xff;      
      myARGBColors[color] = argb;
    }

    public DrawingColor GetGDIColor(ThemeColor color)
    {
      byte[] v = GetARGBColor(color);
      return DrawingColor.FromArgb(v[0], v[1], v[2], v[3]);
    }

    public void PopulateResourceDictionary(ResourceDictionary dict)
    {
      // Every enumerated color is written under its ThemeColor key, replacing any entry the
      // dictionary already had for that key.
      foreach (ThemeColor color in ThemeColor.EnumerateColors())
      {
        MediaColor wpfColor = GetWPFColor(color);
        dict[color] = wpfColor;
      }
    }

    private MediaColor GetWPFColor(ThemeColor themeColor)
    {
      byte[] v = GetARGBColor(themeColor);
      MediaColor mediaColor = MediaColor.FromArgb(v[0], v[1], v[2], v[3]);
      return mediaColor;
    }

    public DrawingColor GetGDIColorBlended(ThemeColor source, ThemeColor destionation, double alpha)
    {
      if (alpha < 0 || alpha > 1)
        throw new ArgumentOutOfRangeException("alpha", alpha, "Alpha values must be in the [0…1] range.");

      // The blend weight in 0..255: for example, alpha 0.25 gives 64.
      int valueAlpha = (int) Math.Round(255*alpha);

      DrawingColor srcColor = GetGDIColor(source);
      DrawingColor dstColor = GetGDIColor(destionation);

      // Each channel is a weighted average with integer division. For example, with weight 64, a
      // source red of 200 and a destination red of 100 give (12800 + 19100) / 255 = 125.
      int resultR = (srcColor.R*valueAlpha + (255 - valueAlpha)*dstColor.R)/255;
      int resultG = (srcColor.G*valueAlpha + (255 - valueAlpha)*dstColor.G)/255;
      int resultB = (srcColor.B*valueAlpha + (255 - valueAlpha)*dstColor.B)/255;
      int resultA = (srcColor.A*valueAlpha + (255 - valueAlpha)*dstColor.A)/255;

      return DrawingColor.FromArgb(resultA, resultR, resultG, resultB);
    }
  }
}
