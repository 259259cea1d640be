/*
 * Describes a text decoration by type, line color, fill color and thickness. Equality and hashing
 * compare only the type and the two colors, and they ignore colors entirely when the type is NONE.
 */
using System.Drawing;

namespace JetBrains.TextControl.Markup
{
  public struct Effect
  {
    public static readonly Effect EMPTY = new Effect(EffectType.NONE, Color.Empty);

    private readonly Color myColor;
    private readonly Color myFillColor;
    private readonly EffectType myType;
    private double myThickness;

    /// <summary>
    /// The fill defaults to transparent and the thickness to 1.
    /// </summary>
    public Effect(EffectType type, Color color)
    {
      myType = type;
      myColor = color;
      myFillColor = Color.Transparent;
      myThickness = 1;
    }

    public Effect(EffectType type, Color color, Color fillColor, double thickness)
    {
      myType = type;
      myColor = color;
      myFillColor = fillColor;
      myThickness = thickness;
    }

    public EffectType Type
    {
      get
      {
        return myType;
      }
    }

    public Color Color
    {
      get
      {
        return myColor;
      }
    }

    public Color FillColor
    {
      get
      {
        return myFillColor;
      }
    }

    public double Thickness
    {
      get
      {
        return myThickness;
      }
    }

    /// <summary>
    /// Thickness is never compared, so two effects that differ only in thickness are equal, and any
    /// two NONE effects are equal whatever their colors.
    /// </summary>
    public static bool operator ==(Effect l, Effect r)
    {
      return l.Type == r.Type &&
             (l.Type == EffectType.NONE ||
              (l.myColor == r.myColor &&
               l.myFillColor == r.myFillColor));
    }

    public static bool operator !=(Effect l, Effect r)
    {
      return !(l == r);
    }

    public override bool Equals(object obj)
    {
      if (!(obj is Effect))
      {
        return false;
      }

      Effect other = (Effect) obj;
      return this == other;
    }

    public override int GetHashCode()
    {
      // Mirrors operator ==: a NONE effect hashes by its type alone, so effects that compare equal
      // always get equal hashes.
      return myType.GetHashCode() +
             (myType != EffectType.NONE
                ? myColor.GetHashCode() ^ myFillColor.GetHashCode()
                : 0);
    }
  }
}
