/*
 * Describes a font as a value made of family, style, size and unit, and computes its hash once at
 * construction so equality checks and dictionary lookups stay cheap. Equality compares the cached
 * hashes first and only then the four fields, and the == and != operators use the same check.
 * FontAttributesUtil converts between these values and EitherFont by way of a System.Drawing Font.
 */
using System.Drawing;
using JetBrains.UI.Components.Fonts;

namespace JetBrains.TextControl
{
  public struct FontAttributes
  {
    private readonly FontFamily myFontFamily;
    private readonly FontStyle myFontStyle;
    private readonly float myFontSize;
    private readonly GraphicsUnit myUnit;

    /// <summary>
    /// Takes the family, style, size and unit straight from the given font, so a font measured in
    /// pixels keeps that unit instead of the Point default.
    /// </summary>
    public FontAttributes(Font font) : this(font.FontFamily, font.Style, font.Size, font.Unit)
    {}

    public FontAttributes(FontFamily fontFamily, FontStyle fontStyle, float fontSize, GraphicsUnit unit = GraphicsUnit.Point)
    {
      myFontFamily = fontFamily;
      myFontStyle = fontStyle;
      myFontSize = fontSize;
      myUnit = unit;
      // Folds unit, family, style and size together with a multiplier of 29. Every field is
      // readonly, so the cached value stays correct for the struct's lifetime.
      myHashCode = ((myUnit.GetHashCode()*29 + myFontFamily.GetHashCode())*29 + myFontStyle.GetHashCode())*29 +
                   myFontSize.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      if (obj is FontAttributes)
      {
        FontAttributes attr = (FontAttributes) obj;
        return Equals(attr);
      }
      return false;
    }

    public bool Equals(FontAttributes other)
    {
      // Different hashes prove the values differ. Equal hashes can still collide, so the fields
      // are compared afterwards.
      if (myHashCode != other.myHashCode)
        return false;
      return myFontFamily.Equals(other.myFontFamily) && myFontStyle == other.myFontStyle && myFontSize == other.myFontSize &&
             myUnit == other.myUnit;
    }

    public static bool operator ==(FontAttributes left, FontAttributes right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(FontAttributes left, FontAttributes right)
    {
      return !left.Equals(right);
    }

    private readonly int myHashCode;
    public override int GetHashCode()
    {
      return myHashCode;
    }

    public FontFamily FontFamily { get { return myFontFamily; } }
    public FontStyle Style { get { return myFontStyle; } }
    public float Size { get { return myFontSize; } }
    public GraphicsUnit Unit { get { return myUnit; } }
  }

  public static class FontAttributesUtil
  {
    public static EitherFont ToFont(FontAttributes attributes)
    {
      // Builds a new Font from the stored family, size, style and unit on each call.
      return (EitherFont) new Font(attributes.FontFamily, attributes.Size, attributes.Style, attributes.Unit);
    }

    public static FontAttributes FromFont(EitherFont eitherFont)
    {
      return new FontAttributes(eitherFont.SystemDrawingFont);
    }
  }
}
