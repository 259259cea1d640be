/*
 * Derives a live "is the theme dark" flag from the theme's window colour, and defines a value type
 * that stores a colour as four bytes in A, R, G, B order.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util.Colors;

namespace JetBrains.UI.Components.Theming
{
  public static class IThemeManagerEx
  {
    [NotNull]
    public static IProperty<bool> IsDarkTheme([NotNull] this IColorThemeManager thіs, [NotNull] Lifetime lifetime)
    {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (lifetime == null) throw new ArgumentNullException("lifetime");

      return thіs.CreateLiveColor(lifetime, ThemeColor.Window).Select(
        lifetime, "IsDarkEnough", color =>
          {
            byte h, l, s;
            ColorManagement.RGBtoHLS(ColorManagement.RGB(color.GDIColor), out h, out l, out s);

            // The colour counts as dark when its HLS lightness is below half of MaxHLS. A colour
            // exactly at the midpoint counts as light.
            return (l < ColorManagement.MaxHLS / 2);
          });
    }
  }

  public struct EitherColor : System.IEquatable<EitherColor>
  {
    public EitherColor(byte[] argb)
    {
      myArgb = argb;
    }

    /// <summary>
    /// The bytes are packed as A, R, G, B, the same index order that GDIColor reads back.
    /// </summary>
    public EitherColor(Color color) : this(new[] {color.A, color.R, color.G, color.B})
    {
    }

    public Color GDIColor
    {
      get
      {
        // A default struct has no array, so it yields an all-zero, fully transparent black colour
        // rather than throwing.
        if (myArgb == null)
          return Color.FromArgb(0);
        return Color.FromArgb(myArgb[0], myArgb[1], myArgb[2], myArgb[3]);
      }
    }

    public byte[] ARGB
    {
      get { return myArgb; }
    }

    public bool Equals(EitherColor other)
    {
      // This resolves to the static object.Equals, so arrays compare by reference. Two values
      // built from separate arrays with equal bytes are not equal, and GetHashCode agrees.
      return Equals(myArgb, other.myArgb);
    }

    public override bool Equals(object obj)
    {
      if (ReferenceEquals(null, obj))
        return false;
      if (obj.GetType() != typeof (EitherColor))
        return false;
      return Equals((EitherColor) obj);
    }

    public override int GetHashCode()
    {
      if (myArgb == null)
        return 0;
      return myArgb.GetHashCode();
    }

    private readonly byte[] myArgb;
  }
}
