/*
 * Pairs a System.Drawing font with an equivalent WPF font description, deriving whichever one it
 * was not given. It converts implicitly to and from both kinds, and null converts to null. Sizes
 * convert between points and 1/96-inch units, and only bold and italic carry over between the two
 * styles.
 */
using JetBrains.Annotations;

namespace JetBrains.UI.Components.Fonts
{
  public class EitherFont
  {
    private readonly AvalonFont myAvalonFont;
    private readonly System.Drawing.Font mySystemDrawingFont;

    public EitherFont(System.Drawing.Font font)
    {
      mySystemDrawingFont = font;
      // Example: 9 pt Arial gives size 9 × 96 / 72 = 12; GetName(0) takes the language-neutral
      // family name, and underline or strikeout is not carried over.
      myAvalonFont = new AvalonFont(
        font.FontFamily.GetName(0),
        (float) font.SizeInPoints*96/72,          
        (font.Style & System.Drawing.FontStyle.Bold) != 0
          ? System.Windows.FontWeights.Bold
          : System.Windows.FontWeights.Normal,
        (font.Style & System.Drawing.FontStyle.Italic) != 0
        ? System.Windows.FontStyles.Italic
          : System.Windows.FontStyles.Normal);
    }

    public EitherFont(AvalonFont font)
    {
      myAvalonFont = font;
      var style = System.Drawing.FontStyle.Regular;
      // Weights of Bold or heavier become bold, so SemiBold maps to regular; only Italic maps to
      // italic, not Oblique.
      if (font.Weight >= System.Windows.FontWeights.Bold)
        style |= System.Drawing.FontStyle.Bold;
      if (font.Style == System.Windows.FontStyles.Italic)
        style |= System.Drawing.FontStyle.Italic;
      // Example: size 12 gives 12 × 72 / 96 = 9 points, reversing the other constructor's scaling.
      mySystemDrawingFont = new System.Drawing.Font(font.FontFamilyName,
        (float) font.Size*72/96,
        style);
    }

    public System.Drawing.Font SystemDrawingFont
    {
      get { return mySystemDrawingFont; }
    }

    public AvalonFont AvalonFont
    {
      get { return myAvalonFont; }
    }

    public static implicit operator System.Drawing.Font([CanBeNull] EitherFont either)
    {
      // Null passes through each conversion as null, so a nullable property value can be converted
      // without checks.
      if (either == null)
        return null;

      return either.SystemDrawingFont;
    }

    public static implicit operator AvalonFont([CanBeNull] EitherFont either)
    {
      if (either == null)
        return null;

      return either.AvalonFont;
    }

    public static implicit operator EitherFont([CanBeNull] System.Drawing.Font font)
    {
      if (font == null)
        return null;

      return new EitherFont(font);
    }

    public static implicit operator EitherFont([CanBeNull] AvalonFont font)
    {
      if (font == null)
        return null;

      return new EitherFont(font);
    }
  }

  public static class EitherFontEx
  {
    /// <summary>
    /// Copies family, size, style and weight from the WPF side onto the control; a null eitherFont
    /// throws when its AvalonFont is read.
    /// </summary>
    public static void ApplyTo(this EitherFont eitherFont, System.Windows.Controls.Control element)
    {
      var avalonFont = eitherFont.AvalonFont;
      element.FontFamily = avalonFont.FontFamily;
      element.FontSize = avalonFont.Size;
      element.FontStyle = avalonFont.Style;
      element.FontWeight = avalonFont.Weight;
    }
  }
}
