/*
 * An immutable value holding the look of a run of rich text: font style, text, background and
 * effect colours, and an effect such as an underline or strike-out. The two shorter constructors
 * pass empty colours and no effect to the five-argument one, and FromForeColor wraps the
 * two-argument one; read-only properties hand the fields back. Equality and the hash cover the
 * same five fields, so equal styles hash alike and can serve as dictionary keys. Dump writes every
 * field as an attribute of one XML element.
 */
using System;
using System.Drawing;
using System.Xml;

namespace JetBrains.UI.RichText
{
  /// <summary>
  /// The look of a run of rich text. <see cref="Color.Empty"/> colors mean "take the color from the render parameters".
  /// </summary>
  public struct TextStyle : IEquatable<TextStyle>
  {
    public enum EffectStyle
    {
      NoEffect,
      StraightUnderline,
      WeavyUnderline,
      StrikeOut,
    }

    private readonly FontStyle myFontStyle;
    private readonly Color myForegroundColor;
    private readonly Color myBackgroundColor;
    private readonly EffectStyle myEffect;
    private readonly Color myEffectColor;

    /// <summary>
    /// Equal to default(TextStyle): Regular and NoEffect are both 0 and an unset Color is
    /// Color.Empty, so a zero-initialised style compares equal to this one.
    /// </summary>
    public static readonly TextStyle Default = new TextStyle(FontStyle.Regular);

    /// <summary>
    /// The colours of text whose style gives none: black on white.
    /// </summary>
    public static readonly Color DefaultForegroundColor = Color.Black;
    public static readonly Color DefaultBackgroundColor = Color.White;

    /// <summary>
    /// Text that is not to be shown: drawn in a transparent colour.
    /// </summary>
    public static readonly TextStyle Hidden = new TextStyle(FontStyle.Regular, Color.Transparent);

    /// <summary>
    /// Leaves every colour Color.Empty and sets no effect.
    /// </summary>
    public TextStyle(FontStyle fontStyle)
      : this(fontStyle, Color.Empty, Color.Empty, EffectStyle.NoEffect, Color.Empty)
    {
    }

    public TextStyle(FontStyle fontStyle, Color foregroundColor)
      : this(fontStyle, foregroundColor, Color.Empty, EffectStyle.NoEffect, Color.Empty)
    {
    }

    /// <summary>
    /// A regular style in the given text colour.
    /// </summary>
    public static TextStyle FromForeColor(Color foregroundColor)
    {
      return new TextStyle(FontStyle.Regular, foregroundColor);
    }

    public TextStyle(FontStyle fontStyle, Color foregroundColor, Color backgroundColor, EffectStyle effect, Color effectColor)
    {
      myFontStyle = fontStyle;
      myForegroundColor = foregroundColor;
      myBackgroundColor = backgroundColor;
      myEffect = effect;
      myEffectColor = effectColor;
    }

    public FontStyle FontStyle
    {
      get { return myFontStyle; }
    }

    public Color ForegroundColor
    {
      get { return myForegroundColor; }
    }

    public Color BackgroundColor
    {
      get { return myBackgroundColor; }
    }

    public EffectStyle Effect
    {
      get { return myEffect; }
    }

    public Color EffectColor
    {
      get { return myEffectColor; }
    }

    public void Dump(XmlWriter writer)
    {
      writer.WriteStartElement("TextStyle");
      writer.WriteAttributeString("FontStyle", FontStyle.ToString());
      // Color.ToString gives the name for named colours, otherwise the ARGB components.
      writer.WriteAttributeString("ForegroundColor", ForegroundColor.ToString());
      writer.WriteAttributeString("BackgroundColor", BackgroundColor.ToString());
      writer.WriteAttributeString("Effect", Effect.ToString());
      writer.WriteAttributeString("EffectColor", EffectColor.ToString());
      writer.WriteEndElement();
    }

    public bool Equals(TextStyle other)
    {
      // Colours compare with Color's ==, which also looks at how the colour was made, so a named
      // colour and the same ARGB from FromArgb count as different styles.
      return myFontStyle == other.myFontStyle && myForegroundColor == other.myForegroundColor &&
             myBackgroundColor == other.myBackgroundColor && myEffect == other.myEffect && myEffectColor == other.myEffectColor;
    }

    public override bool Equals(object obj)
    {
      // Null and boxed values of other types give false.
      return obj is TextStyle && Equals((TextStyle)obj);
    }

    public override int GetHashCode()
    {
      unchecked
      {
        // Each step multiplies by the prime 397 and XORs in the next field, so field order
        // matters; unchecked lets the product wrap instead of throwing in a checked build.
        int result = (int)myFontStyle;
        result = result * 397 ^ myForegroundColor.GetHashCode();
        result = result * 397 ^ myBackgroundColor.GetHashCode();
        result = result * 397 ^ (int)myEffect;
        return result * 397 ^ myEffectColor.GetHashCode();
      }
    }

    public static bool operator ==(TextStyle left, TextStyle right)
    {
      return left.Equals(right);
    }

    public static bool operator !=(TextStyle left, TextStyle right)
    {
      return !left.Equals(right);
    }

    public override string ToString()
    {
      // E.g. a bold red style with nothing else set reads "Bold, Color [Red] on Color [Empty],
      // NoEffect Color [Empty]".
      return string.Format("{0}, {1} on {2}, {3} {4}", FontStyle, ForegroundColor, BackgroundColor, Effect, EffectColor);
    }
  }
}
