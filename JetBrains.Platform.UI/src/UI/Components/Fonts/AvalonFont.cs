/*
 * Immutable description of a WPF font: family name, size, weight and style, with the family name
 * required to be non-null. FontFamily builds a new System.Windows.Media.FontFamily from the name
 * on each read instead of caching one.
 */
using System;
using System.Windows;
using System.Windows.Media;
using JetBrains.Annotations;
using JetBrains.Threading;

namespace JetBrains.UI.Components.Fonts
{
  public class AvalonFont
  {
    private readonly string myFontFamilyName;
    private readonly float mySize;
    private readonly FontWeight myWeight;
    private readonly FontStyle myStyle;

    public AvalonFont([NotNull] string fontFamilyName, float size, FontWeight weight, FontStyle style)
    {
      if (fontFamilyName == null)
        throw new ArgumentNullException("fontFamilyName");

      myFontFamilyName = fontFamilyName;
      mySize = size;
      myWeight = weight;
      myStyle = style;
    }

    public  FontFamily FontFamily
    {
      get {return new FontFamily(myFontFamilyName);}
    }

    public string FontFamilyName
    {
      get{return myFontFamilyName;}
    }

    public float Size
    {
      // EitherFont stores this size in 1/96-inch units (points × 96/72), the unit it assigns
      // directly to a WPF control's FontSize.
      get{return mySize;}
    }

    public FontWeight Weight
    {
      get{return myWeight;}
    }

    public FontStyle Style
    {
      get{return myStyle;}
    }
  }
}
