/*
 * Converts between System.Drawing colors, packed 32-bit ARGB values, hex strings and color names,
 * and, in the obsolete HslColor struct, between RGB and hue-saturation-lightness. Names resolve
 * through a case-insensitive table of packed values. Hex strings are widened to eight digits and
 * parsed as one unsigned number. Both routes end in ToColor, which unpacks the bytes, and ToUint
 * packs them back. HslColor keeps its components on a 0 to 255 scale, and its static helpers
 * bridge to System.Drawing colors on a 0 to 1 scale.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using JetBrains.Annotations;

namespace JetBrains.Util.Colors
{
  public static class ColorParsing
  {
    /// <summary>
    /// Each value is laid out as 0xAARRGGBB, the layout ToColor unpacks, and the comparer makes
    /// lookups ignore case, so "aliceblue" finds the first entry. Several names share one value
    /// (Aqua and Cyan, Fuchsia and Magenta, Gray and Grey and the other -Gray/-Grey pairs), which
    /// matters for GetColorName. Every entry has alpha 0xFF except Transparent.
    /// </summary>
    private static readonly Dictionary<string, uint> NamedColors = new Dictionary<string, uint>(StringComparer.OrdinalIgnoreCase)
                                                    {
                                                      { "AliceBlue", 0xFFF0F8FF },
                                                      { "AntiqueWhite", 0xFFFAEBD7 },
                                                      { "Aqua", 0xFF00FFFF },
                                                      { "Aquamarine", 0xFF7FFFD4 },
                                                      { "Azure", 0xFFF0FFFF },
                                                      { "Beige", 0xFFF5F5DC },
                                                      { "Bisque", 0xFFFFE4C4 },
                                                      { "Black", 0xFF000000 },
                                                      { "BlanchedAlmond", 0xFFFFEBCD },
                                                      { "Blue", 0xFF0000FF },
                                                      { "BlueViolet", 0xFF8A2BE2 },
                                                      { "Brown", 0xFFA52A2A },
                                                      { "BurlyWood", 0xFFDEB887 },
                                                      { "CadetBlue", 0xFF5F9EA0 },
                                                      { "Chartreuse", 0xFF7FFF00 },
                                                      { "Chocolate", 0xFFD2691E },
                                                      { "Coral", 0xFFFF7F50 },
                                                      { "CornflowerBlue", 0xFF6495ED },
                                                      { "Cornsilk", 0xFFFFF8DC },
                                                      { "Crimson", 0xFFDC143C },
                                                      { "Cyan", 0xFF00FFFF },
                                                      { "DarkBlue", 0xFF00008B },
                                                      { "DarkCyan", 0xFF008B8B },
                                                      { "DarkGoldenrod", 0xFFB8860B },
                                                      { "DarkGray", 0xFFA9A9A9 },
                                                      { "DarkGreen", 0xFF006400 },
                                                      { "DarkGrey", 0xFFA9A9A9 },
                                                      { "DarkKhaki", 0xFFBDB76B },
                                                      { "DarkMagenta", 0xFF8B008B },
                                                      { "DarkOliveGreen", 0xFF556B2F },
                                                      { "DarkOrange", 0xFFFF8C00 },
                                                      { "DarkOrchid", 0xFF9932CC },
                                                      { "DarkRed", 0xFF8B0000 },
                                                      { "DarkSalmon", 0xFFE9967A },
                                                      { "DarkSeaGreen", 0xFF8FBC8F },
                                                      { "DarkSlateBlue", 0xFF483D8B },
                                                      { "DarkSlateGray", 0xFF2F4F4F },
                                                      { "DarkSlateGrey", 0xFF2F4F4F },
                                                      { "DarkTurquoise", 0xFF00CED1 },
                                                      { "DarkViolet", 0xFF9400D3 },
                                                      { "DeepPink", 0xFFFF1493 },
                                                      { "DeepSkyBlue", 0xFF00BFFF },
                                                      { "DimGray", 0xFF696969 },
                                                      { "DimGrey", 0xFF696969 },
                                                      { "DodgerBlue", 0xFF1E90FF },
                                                      { "Firebrick", 0xFFB22222 },
                                                      { "FloralWhite", 0xFFFFFAF0 },
                                                      { "ForestGreen", 0xFF228B22 },
                                                      { "Fuchsia", 0xFFFF00FF },
                                                      { "Gainsboro", 0xFFDCDCDC },
                                                      { "GhostWhite", 0xFFF8F8FF },
                                                      { "Gold", 0xFFFFD700 },
                                                      { "Goldenrod", 0xFFDAA520 },
                                                      { "Gray", 0xFF808080 },
                                                      { "Green", 0xFF008000 },
                                                      { "GreenYellow", 0xFFADFF2F },
                                                      { "Grey", 0xFF808080 },
                                                      { "Honeydew", 0xFFF0FFF0 },
                                                      { "HotPink", 0xFFFF69B4 },
                                                      { "IndianRed", 0xFFCD5C5C },
                                                      { "Indigo", 0xFF4B0082 },
                                                      { "Ivory", 0xFFFFFFF0 },
                                                      { "Khaki", 0xFFF0E68C },
                                                      { "Lavender", 0xFFE6E6FA },
                                                      { "LavenderBlush", 0xFFFFF0F5 },
                                                      { "LawnGreen", 0xFF7CFC00 },
                                                      { "LemonChiffon", 0xFFFFFACD },
                                                      { "LightBlue", 0xFFADD8E6 },
                                                      { "LightCoral", 0xFFF08080 },
                                                      { "LightCyan", 0xFFE0FFFF },
                                                      { "LightGoldenrodYellow", 0xFFFAFAD2 },
                                                      { "LightGray", 0xFFD3D3D3 },
                                                      { "LightGreen", 0xFF90EE90 },
                                                      { "LightGrey", 0xFFD3D3D3 },
                                                      { "LightPink", 0xFFFFB6C1 },
                                                      { "LightSalmon", 0xFFFFA07A },
                                                      { "LightSeaGreen", 0xFF20B2AA },
                                                      { "LightSkyBlue", 0xFF87CEFA },
                                                      { "LightSlateGray", 0xFF778899 },
                                                      { "LightSlateGrey", 0xFF778899 },
                                                      { "LightSteelBlue", 0xFFB0C4DE },
                                                      { "LightYellow", 0xFFFFFFE0 },
                                                      { "Lime", 0xFF00FF00 },
                                                      { "LimeGreen", 0xFF32CD32 },
                                                      { "Linen", 0xFFFAF0E6 },
                                                      { "Magenta", 0xFFFF00FF },
                                                      { "Maroon", 0xFF800000 },
                                                      { "MediumAquamarine", 0xFF66CDAA },
                                                      { "MediumBlue", 0xFF0000CD },
                                                      { "MediumOrchid", 0xFFBA55D3 },
                                                      { "MediumPurple", 0xFF9370DB },
                                                      { "MediumSeaGreen", 0xFF3CB371 },
                                                      { "MediumSlateBlue", 0xFF7B68EE },
                                                      { "MediumSpringGreen", 0xFF00FA9A },
                                                      { "MediumTurquoise", 0xFF48D1CC },
                                                      { "MediumVioletRed", 0xFFC71585 },
                                                      { "MidnightBlue", 0xFF191970 },
                                                      { "MintCream", 0xFFF5FFFA },
                                                      { "MistyRose", 0xFFFFE4E1 },
                                                      { "Moccasin", 0xFFFFE4B5 },
                                                      { "NavajoWhite", 0xFFFFDEAD },
                                                      { "Navy", 0xFF000080 },
                                                      { "OldLace", 0xFFFDF5E6 },
                                                      { "Olive", 0xFF808000 },
                                                      { "OliveDrab", 0xFF6B8E23 },
                                                      { "Orange", 0xFFFFA500 },
                                                      { "OrangeRed", 0xFFFF4500 },
                                                      { "Orchid", 0xFFDA70D6 },
                                                      { "PaleGoldenrod", 0xFFEEE8AA },
                                                      { "PaleGreen", 0xFF98FB98 },
                                                      { "PaleTurquoise", 0xFFAFEEEE },
                                                      { "PaleVioletRed", 0xFFDB7093 },
                                                      { "PapayaWhip", 0xFFFFEFD5 },
                                                      { "PeachPuff", 0xFFFFDAB9 },
                                                      { "Peru", 0xFFCD853F },
                                                      { "Pink", 0xFFFFC0CB },
                                                      { "Plum", 0xFFDDA0DD },
                                                      { "PowderBlue", 0xFFB0E0E6 },
                                                      { "Purple", 0xFF800080 },
                                                      { "Red", 0xFFFF0000 },
                                                      { "RosyBrown", 0xFFBC8F8F },
                                                      { "RoyalBlue", 0xFF4169E1 },
                                                      { "SaddleBrown", 0xFF8B4513 },
                                                      { "Salmon", 0xFFFA8072 },
                                                      { "SandyBrown", 0xFFF4A460 },
                                                      { "SeaGreen", 0xFF2E8B57 },
                                                      { "SeaShell", 0xFFFFF5EE },
                                                      { "Sienna", 0xFFA0522D },
                                                      { "Silver", 0xFFC0C0C0 },
                                                      { "SkyBlue", 0xFF87CEEB },
                                                      { "SlateBlue", 0xFF6A5ACD },
                                                      { "SlateGray", 0xFF708090 },
                                                      { "SlateGrey", 0xFF708090 },
                                                      { "Snow", 0xFFFFFAFA },
                                                      { "SpringGreen", 0xFF00FF7F },
                                                      { "SteelBlue", 0xFF4682B4 },
                                                      { "Tan", 0xFFD2B48C },
                                                      { "Teal", 0xFF008080 },
                                                      { "Thistle", 0xFFD8BFD8 },
                                                      { "Tomato", 0xFFFF6347 },
                                                      { "Transparent", 0x00FFFFFF },
                                                      { "Turquoise", 0xFF40E0D0 },
                                                      { "Violet", 0xFFEE82EE },
                                                      { "Wheat", 0xFFF5DEB3 },
                                                      { "White", 0xFFFFFFFF },
                                                      { "WhiteSmoke", 0xFFF5F5F5 },
                                                      { "Yellow", 0xFFFFFF00 },
                                                      { "YellowGreen", 0xFF9ACD32 },
                                                    };

    /// <summary>
    /// Returns null both for a null name and for an unknown name; the null check matters because
    /// Dictionary.TryGetValue throws ArgumentNullException on a null key.
    /// </summary>
    public static Color? GetNamedColor([CanBeNull] string name)
    {
      uint retVal;
      if (name != null && NamedColors.TryGetValue(name, out retVal))
        return ToColor(retVal);
      return null;
    }

    /// <summary>
    /// Scans the table in order and returns the first name whose unpacked color equals the
    /// argument, or null. Color equality also compares known-color state and name, so colors built
    /// from ARGB values, such as those ToColor returns, can match, while a predefined color like
    /// Color.Red does not. For a value shared by two names, only the one met first while
    /// enumerating is returned.
    /// </summary>
    [CanBeNull]
    public static string GetColorName(Color color)
    {
      foreach (var pair in NamedColors)
        if (ToColor(pair.Value) == color) return pair.Key;
      return null;
    }

    /// <summary>
    /// A leading '#' goes to the hex parser, which rejects three-digit forms here because the
    /// one-argument overload is used; anything else is looked up as a name. Null or empty input
    /// returns null before color[0] is read. Example: "#FF8000" gives opaque RGB(255,128,0), "red"
    /// gives opaque red, and "#F80" gives null.
    /// </summary>
    public static Color? FromHexOrNamed([CanBeNull] string color)
    {
      if (string.IsNullOrEmpty(color)) return null;
      return color[0] == '#' ? GetColorFromHexString(color) : GetNamedColor(color);
    }

    /// <summary>
    /// Disallows the three-digit shorthand, so only four, six or eight digits are accepted.
    /// </summary>
    public static Color? GetColorFromHexString([NotNull] string hexFormattedColor)
    {
      return GetColorFromHexString(hexFormattedColor, false);
    }

    /// <summary>
    /// Accepts '#' followed by 3, 4, 6 or 8 hex digits and rewrites each form as eight AARRGGBB
    /// digits parsed as one uint. Any other length, a missing '#' or a non-hex digit yields null.
    /// The first character is read without a check, so an empty string throws
    /// IndexOutOfRangeException.
    /// </summary>
    public static Color? GetColorFromHexString(string hexFormattedColor, bool allowThreeDigitsFormat)
    {
      if (hexFormattedColor[0] != '#') return null;
      var colorStr = hexFormattedColor.Substring(1);
      if (colorStr.Length == 3 && !allowThreeDigitsFormat) return null;
      uint retVal;
      switch (colorStr.Length)
      {
        // Each digit is doubled and an opaque FF alpha is prefixed: "#F80" becomes "FFFF8800",
        // which is A=255, R=255, G=136, B=0.
        case 3: // THREE DIGITS
          if (uint.TryParse(string.Format("FF{0}{0}{1}{1}{2}{2}", colorStr[0], colorStr[1], colorStr[2]),
            NumberStyles.HexNumber, null, out retVal))
            return ToColor(retVal);
          break;
        // Each digit is doubled and the first one is alpha: "#8F0C" becomes "88FF00CC", which is
        // A=0x88, R=0xFF, G=0x00, B=0xCC.
        case 4: // FOUR DIGITS WITH ALPHA
          if (uint.TryParse(string.Format("{0}{0}{1}{1}{2}{2}{3}{3}", colorStr[0], colorStr[1], colorStr[2], colorStr[3]),
            NumberStyles.HexNumber, null, out retVal))
            return ToColor(retVal);
          break;
        // Six digits are RRGGBB and get an opaque alpha: "#123456" parses as 0xFF123456.
        case 6: // RGB
          if (uint.TryParse("FF" + colorStr, NumberStyles.HexNumber, null, out retVal))
            return ToColor(retVal);
          break;
        // Alpha comes first, the same layout HexAlphaAndColor writes, so that method's output
        // parses back to the same ARGB value.
        case 8: // RGBA
          if (uint.TryParse(colorStr, NumberStyles.HexNumber, null, out retVal))
            return ToColor(retVal);
          break;
      }
      return null;
    }

    /// <summary>
    /// Each shift moves one channel into the low byte, and the byte cast drops the rest. Example:
    /// 0x80FF4000 gives A=128, R=255, G=64, B=0.
    /// </summary>
    public static Color ToColor(uint color)
    {
      var tmp = color;
      return Color.FromArgb(
        (byte)(tmp >> 24),
        (byte)(tmp >> 16),
        (byte)(tmp >> 8),
        (byte)tmp);
    }

    /// <summary>
    /// Inverse of ToColor, so ToUint(ToColor(x)) equals x for every x.
    /// </summary>
    public static uint ToUint(Color color)
    {
      return ((uint)color.A << 24) | ((uint)color.R << 16) | ((uint)color.G << 8) | color.B;
    }

    /// <summary>
    /// Channels are given on a 0 to 1 scale and rounded by Convert.ToByte, which throws
    /// OverflowException when a product leaves the byte range. Example: (1, 0.5, 0, 0) gives alpha
    /// 255 and red 128 (127.5 rounds to even), so the result is 0xFF800000.
    /// </summary>
    public static uint ToUint(double a, double r, double g, double b)
    {
      byte alpha = Convert.ToByte(a * 255);
      byte red = Convert.ToByte(r * 255);
      byte green = Convert.ToByte(g * 255);
      byte blue = Convert.ToByte(b * 255);

      return ((uint)alpha << 24) | ((uint)red << 16) | ((uint)green << 8) | blue;
    }

    /// <returns>#RRGGBB </returns>
    public static string HexNoAlpha(Color rgbColor)
    {
      // Alpha is dropped and each channel is written as two upper-case hex digits: RGB(255,128,0)
      // gives "#FF8000".
      return string.Format("#{0:X2}{1:X2}{2:X2}", rgbColor.R, rgbColor.G, rgbColor.B);
    }

    /// <returns>#AARRGGBB </returns>
    public static string HexAlphaAndColor(Color rgbColor)
    {
      return string.Format("#{0:X2}{1:X2}{2:X2}{3:X2}", rgbColor.A, rgbColor.R, rgbColor.G, rgbColor.B);
    }

    /// <summary>
    /// Returns the name whose case-insensitive occurrence starts earliest in the sentence, or null
    /// when none occurs. Matching is by substring, so a name inside a longer word counts. Example:
    /// in "a darkred box", DarkRed is found at index 2 and Red at index 6, so DarkRed wins. A null
    /// sentence throws NullReferenceException.
    /// </summary>
    public static string FindFirstColorNameOccurance(string sentence)
    {
      string colorName = null;
      int position = -1;
      foreach (var color in NamedColors.Keys)
      {
        int index = sentence.IndexOf(color, StringComparison.OrdinalIgnoreCase);
        // The strict less-than keeps the earlier-enumerated name when two names start at the same
        // index, such as Blue and BlueViolet in "blueviolet".
        if (index >= 0 && (position < 0 || index < position))
        {
          position = index;
          colorName = color;
        };
      }
      return colorName;
    }
  }

  [Obsolete("Use structs from JetBrains.Util.Colors.ColorSpaces")]
  public struct HslColor
  {
    /// <summary>
    /// Each component is stored as a double clamped to 0..255 by its property setter.
    /// </summary>
    private double myH, myS, myL;

    /// <summary>
    /// Lightness is the mean of the largest and smallest channel, and saturation is their spread
    /// relative to lightness. Hue is found in sixths of the color wheel from whichever channel is
    /// largest. The short casts truncate the scaled results, and alpha is not read. Example:
    /// RGB(255,0,0) scales by 1/256 to r≈0.996, g=b=0, so l≈0.498, s=1 and h=0, giving H=0, S=255,
    /// L=127.
    /// </summary>
    public static HslColor FromRGB(System.Windows.Media.Color rgb)
    {
      float h, s, l;
      float r = rgb.R / 256.0f;
      float g = rgb.G / 256.0f;
      float b = rgb.B / 256.0f;

      float v = Math.Max(r, Math.Max(g, b));
      float m = Math.Min(r, Math.Min(g, b));
      // Equal channels have no hue or saturation, and handling them here avoids dividing by v - m,
      // which would be zero.
      if (r == g && r == b)
      {
        h = 0;
        s = 0;
        l = r;
      }
      else
      {
        l = (m + v) / 2.0f;
        if (l < 0.5)
          s = (v - m) / (v + m);
        else
          s = (v - m) / (2.0f - v - m);

        // Red largest puts the hue near 0, green near 2 and blue near 4. Dividing by 6 maps this
        // to 0..1, and a negative result from the red branch wraps by adding 1.
        if (r == v)
          h = (g - b) / (v - m);
        else if (g == v)
          h = 2.0f + (b - r) / (v - m);
        else
          h = 4.0f + (r - g) / (v - m);

        h /= 6.0f;
        if (h < 0)
          h++;
      }
      return new HslColor {H = (short) (h * 255), S = (short) (s * 255), L = (short) (l * 255)};
    }

    /// <summary>
    /// q and p are the upper and lower channel levels for this lightness and saturation. Each
    /// channel samples a piecewise-linear ramp at the hue shifted by +1/3 for red, 0 for green and
    /// -1/3 for blue, each wrapped into 0..1. The result is opaque. Example: H=0, S=255, L=127.5
    /// gives l=0.5, q=1 and p=0; red at 1/3 gets q, green at 0 gets p, and blue near 2/3 ends at 0,
    /// so the result is RGB(255,0,0).
    /// </summary>
    public System.Windows.Media.Color ToRgb()
    {
      double h = H/255.0;
      double s = S/255.0;
      double l = L/255.0;

      double r = 0;
      double g = 0;
      double b = 0;
      // Zero saturation means gray: every channel equals lightness, whatever the hue.
      if (s == 0)
      {
        // gray
        r = g = b = l;
      }
      else
      {
        double q = l < 0.5 ? l*(1.0 + s) : l + s - l*s;
        double p = 2.0*l - q;
        double tr = h + 1.0/3.0;
        if (tr > 1.0)
          tr--;
        double tg = h;
        double tb = h - 1.0/3.0;
        if (tb < 0)
          tb++;

        if (tr < 1.0/6.0)
          r = p + (q - p)*6.0*tr;
        else if (tr < 1.0/2.0)
          r = q;
        else if (tr < 2.0/3.0)
          r = p + (q - p)*(2.0/3.0 - tr)*6.0;
        else
          r = p;

        if (tg < 1.0/6.0)
          g = p + (q - p)*6.0*tg;
        else if (tg < 1.0/2.0)
          g = q;
        else if (tg < 2.0/3.0)
          g = p + (q - p)*(2.0/3.0 - tg)*6.0;
        else
          g = p;

        if (tb < 1.0/6.0)
          b = p + (q - p)*6.0*tb;
        else if (tb < 1.0/2.0)
          b = q;
        else if (tb < 2.0/3.0)
          b = p + (q - p)*(2.0/3.0 - tb)*6.0;
        else
          b = p;
      }
      return System.Windows.Media.Color.FromRgb(
        System.Convert.ToByte(r*255.0),
        System.Convert.ToByte(g*255.0),
        System.Convert.ToByte(b*255.0));
    }

    /// <summary>
    /// Out-of-range values are stored as the nearest bound rather than rejected, so 300 becomes 255
    /// and -5 becomes 0.
    /// </summary>
    public double H
    {
      get { return myH; }
      set
      {
        value = Math.Min(255.0, Math.Max(value, 0.0));
        myH = value;
      }
    }
    public double S
    {
      get { return myS; }
      set
      {
        value = Math.Min(255.0, Math.Max(value, 0.0));
        myS = value;
      }
    }
    public double L
    {
      get { return myL; }
      set
      {
        value = Math.Min(255.0, Math.Max(value, 0.0));
        myL = value;
      }
    }


    /// <summary>
    /// Inputs are on a 0 to 1 scale. Alpha is truncated by the int cast, so 0.5 gives 127. Alpha
    /// outside 0..1 makes Color.FromArgb throw ArgumentException.
    /// </summary>
    public static Color HslToRgb(double alpha, double h, double s, double l)
    {
      var hslColor = new HslColor { H = h * 255, S = s * 255, L = l * 255 };
      var rgbColor = hslColor.ToRgb();
      return Color.FromArgb((int) (alpha*255), rgbColor.R, rgbColor.G, rgbColor.B);
    }

    /// <summary>
    /// FromRGB ignores alpha and truncates its results to whole numbers, so the outputs lie in 0..1
    /// in steps of 1/255.
    /// </summary>
    public static void RgbToHsl(Color rgbColor, out double hue, out double sat, out double lum)
    {
      var hslColor = FromRGB(System.Windows.Media.Color.FromArgb(rgbColor.A, rgbColor.R, rgbColor.G, rgbColor.B));
      hue = hslColor.H / 255.0f;
      sat = hslColor.S / 255.0f;
      lum = hslColor.L / 255.0f;
    }
  }
}
