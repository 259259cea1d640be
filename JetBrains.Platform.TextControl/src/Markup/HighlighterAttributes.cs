/*
 * Holds optional text styling in which each field may hold an "undefined" sentinel. Merge fills
 * the undefined fields of one set from another set. Join resolves them against a complete
 * TextAttributes. The factory methods build a set from highlighter registration attributes. Font
 * size and font unit always travel together: whichever side supplies the size also supplies the
 * unit.
 */
using System.Drawing;
using System.Linq.Expressions;
using JetBrains.Application.Parts;

namespace JetBrains.TextControl.Markup
{
  public class HighlighterAttributes
  {
    /// <summary>
    /// Sentinels that mark a field as not set; Merge and Join replace any field equal to its
    /// sentinel. Font size and style use -1.
    /// </summary>
    public static readonly Color UNDEFINED_COLOR = Color.Empty;
    /// <summary>
    /// Effect equality ignores colors for NONE, so any NONE effect counts as undefined here, not
    /// only this exact value.
    /// </summary>
    public static readonly Effect UNDEFINED_EFFECT = new Effect(EffectType.NONE, UNDEFINED_COLOR);
    public static readonly FontFamily UNDEFINED_FONT_FAMILY = null;
    public static readonly float UNDEFINED_FONT_SIZE = -1f;
    public static readonly int UNDEFINED_FONT_STYLE = -1;

    public static readonly double? UNDEFINED_OPACITY = null;
    /// <summary>
    /// A shared instance with every field undefined. Merge writes fields only on its own fresh
    /// copy, so this instance is never changed.
    /// </summary>
    public static readonly HighlighterAttributes UNDEFINED = new HighlighterAttributes();

    private Color myBackgroundColor;
    private Color myColor;
    private Effect myEffect;

    private double? myForegroundOpacity;
    private double? myBackgroundOpacity;

    private FontFamily myFontFamily;
    private float myFontSize;
    private int myFontStyle;
    private GraphicsUnit myFontUnit;

    /// <summary>
    /// Starts every field at its sentinel. The font unit has no sentinel and stays at the enum's
    /// default value.
    /// </summary>
    private HighlighterAttributes()
    {
      myBackgroundColor = UNDEFINED_COLOR;
      myColor = UNDEFINED_COLOR;
      myEffect = UNDEFINED_EFFECT;
      myFontSize = UNDEFINED_FONT_SIZE;
      myFontFamily = UNDEFINED_FONT_FAMILY;
      myFontStyle = UNDEFINED_FONT_STYLE;
      myBackgroundOpacity = UNDEFINED_OPACITY;
      myForegroundOpacity = UNDEFINED_OPACITY;
    }

    /// <summary>
    /// Copies every field, so Merge can change the new instance without touching the source.
    /// </summary>
    public HighlighterAttributes(HighlighterAttributes other)
      : this()
    {
      myFontFamily = other.myFontFamily;
      myFontStyle = other.myFontStyle;
      myFontSize = other.myFontSize;
      myFontUnit = other.myFontUnit;
      myColor = other.myColor;
      myBackgroundColor = other.myBackgroundColor;
      myEffect = other.myEffect;
      myForegroundOpacity = other.myForegroundOpacity;
      myBackgroundOpacity = other.myBackgroundOpacity;
    }

    public HighlighterAttributes(Color color, Color backgroundColor)
      : this()
    {
      myColor = color;
      myBackgroundColor = backgroundColor;
    }

    public HighlighterAttributes(Color color)
      : this()
    {
      myColor = color;
    }

    /// <summary>
    /// The style is stored as an int, where -1 marks it undefined.
    /// </summary>
    public HighlighterAttributes(FontStyle fontStyle)
      : this()
    {
      myFontStyle = (int) fontStyle;
    }

    public HighlighterAttributes(FontFamily fontFamily, int fontStyle, float fontSize, GraphicsUnit fontUnit, Color color,
                                 Color backgroundColor, Effect effectType, double? opacityFore, double? opacityBack)
      : this()
    {
      myFontFamily = fontFamily;
      myFontStyle = fontStyle;
      myFontSize = fontSize;
      myFontUnit = fontUnit;
      myColor = color;
      myBackgroundColor = backgroundColor;
      myEffect = effectType;
      myBackgroundOpacity = opacityBack;
      myForegroundOpacity = opacityFore;
    }

    public HighlighterAttributes(Effect effect)
      : this()
    {
      myEffect = effect;
    }

    public FontFamily FontFamily
    {
      get
      {
        return myFontFamily;
      }
    }

    public int FontStyle
    {
      get
      {
        return myFontStyle;
      }
    }

    public float FontSize
    {
      get
      {
        return myFontSize;
      }
    }

    public GraphicsUnit FontUnit
    {
      get
      {
        return myFontUnit;
      }
    }

    public Effect Effect
    {
      get
      {
        return myEffect;
      }
    }

    public Color Color
    {
      get
      {
        return myColor;
      }
    }

    public Color BackgroundColor
    {
      get
      {
        return myBackgroundColor;
      }
    }

    public double? ForegroundOpacity
    {
      [System.Diagnostics.DebuggerStepThrough]
      get
      {
        return myForegroundOpacity;
      }
    }

    public double? BackgroundOpacity
    {
      [System.Diagnostics.DebuggerStepThrough]
      get
      {
        return myBackgroundOpacity;
      }
    }

    /// <summary>
    /// Returns a new set in which this set's defined fields win and each undefined field takes the
    /// other set's value, which may itself be undefined. Example: this set has only the color red,
    /// and the other has color blue and background white; the result is red on white. Neither input
    /// is changed.
    /// </summary>
    public HighlighterAttributes Merge(HighlighterAttributes other)
    {
      HighlighterAttributes result = new HighlighterAttributes(this);
      if (result.myFontFamily == UNDEFINED_FONT_FAMILY)
        result.myFontFamily = other.myFontFamily;

      // The unit is copied together with the size, so a defined size keeps its own unit even when
      // the other set's unit differs.
      if (result.myFontSize == UNDEFINED_FONT_SIZE)
      {
        result.myFontSize = other.myFontSize;
        result.myFontUnit = other.myFontUnit;
      }

      if (result.myFontStyle == UNDEFINED_FONT_STYLE)
        result.myFontStyle = other.myFontStyle;
      if (result.myColor == UNDEFINED_COLOR)
        result.myColor = other.myColor;
      if (result.myBackgroundColor == UNDEFINED_COLOR)
        result.myBackgroundColor = other.myBackgroundColor;
      if (result.myEffect == UNDEFINED_EFFECT)
        result.myEffect = other.myEffect;
      if (result.myBackgroundOpacity == UNDEFINED_OPACITY)
        result.myBackgroundOpacity = other.myBackgroundOpacity;
      if (result.myForegroundOpacity == UNDEFINED_OPACITY)
        result.myForegroundOpacity = other.myForegroundOpacity;

      return result;
    }

    /// <summary>
    /// True when any one of family, size or style is defined; a font unit on its own does not
    /// count.
    /// </summary>
    public bool IsFontDefined()
    {
      return myFontFamily != UNDEFINED_FONT_FAMILY || myFontSize != UNDEFINED_FONT_SIZE || myFontStyle != UNDEFINED_FONT_STYLE;
    }

    /// <summary>
    /// Produces full text attributes by taking each undefined field from the defaults. If no font
    /// field is defined, the defaults' font is used whole; otherwise a new font is built part by
    /// part. Example: only the style Bold is defined and the defaults are family F at 10 points, so
    /// the result is F, Bold, 10 points. Opacities are not carried into the result.
    /// </summary>
    public TextAttributes Join(TextAttributes defaults)
    {
      FontAttributes font;
      if (IsFontDefined())
      {
        FontFamily family = myFontFamily == UNDEFINED_FONT_FAMILY ? defaults.FontAttributes.FontFamily : myFontFamily;
        FontStyle fontStyle = myFontStyle == UNDEFINED_FONT_STYLE ? defaults.FontAttributes.Style : (FontStyle) myFontStyle;
        float fontSize;
        GraphicsUnit fontUnit;
        if (myFontSize != UNDEFINED_FONT_SIZE)
        {
          fontSize = myFontSize;
          fontUnit = myFontUnit;
        }
        else
        {
          fontSize = defaults.FontAttributes.Size;
          fontUnit = defaults.FontAttributes.Unit;
        }

        font = new FontAttributes(family, fontStyle, fontSize, fontUnit);
      }
      else
        font = defaults.FontAttributes;

      return new TextAttributes(
        font,
        myColor != UNDEFINED_COLOR ? myColor : defaults.Color,
        myBackgroundColor != UNDEFINED_COLOR ? myBackgroundColor : defaults.BackgroundColor,
        null,
        myEffect != UNDEFINED_EFFECT ? myEffect : defaults.Effect);
    }

    /// <summary>
    /// Only the background is set. Every other field, including the foreground color, stays
    /// undefined so that Merge or Join can supply it.
    /// </summary>
    public static HighlighterAttributes FromBackgroundColor(Color backgroundColor)
    {
      return new HighlighterAttributes(UNDEFINED_COLOR, backgroundColor);
    }

    /// <summary>
    /// Copies the registration's values as given. A null family name becomes the undefined family,
    /// and each color string is converted by ColorOfString.
    /// </summary>
    public static HighlighterAttributes CreateFromAttribute(RegisterHighlighterAttribute attribute)
    {
      string fontFamily = attribute.FontFamily;
      FontStyle fontStyle = attribute.FontStyle;
      float fontSize = attribute.FontSize;
      GraphicsUnit fontUnit = attribute.FontUnit;
      string foreColor = attribute.ForegroundColor;
      string backColor = attribute.BackgroundColor;
      EffectType effectType = attribute.EffectType;
      string effectColor = attribute.EffectColor;

      return new HighlighterAttributes(
        fontFamily != null ? new FontFamily(fontFamily) : UNDEFINED_FONT_FAMILY,
        (int) fontStyle,
        fontSize,
        fontUnit,
        RegisterHighlighterAttribute.ColorOfString(foreColor),
        RegisterHighlighterAttribute.ColorOfString(backColor),
        new Effect(effectType, RegisterHighlighterAttribute.ColorOfString(effectColor)),
        attribute.ForegroundOpacity,
        attribute.BackgroundOpacity);
    }

    /// <summary>
    /// Reads each property, with a fallback when it is absent. A missing size falls back to the
    /// undefined sentinel, but a missing style becomes Regular and a missing unit becomes Point.
    /// Because Regular counts as defined, Join then builds its own font, taking the family and size
    /// from the defaults.
    /// </summary>
    public static HighlighterAttributes CreateFromAttribute(PartCatalogueAttribute attribute)
    {
      var fontFamily = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(_ => _.FontFamily, null);
      var fontStyle = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, FontStyle>(_ => _.FontStyle, System.Drawing.FontStyle.Regular);
      var fontSize = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, float>(_ => _.FontSize, UNDEFINED_FONT_SIZE);
      var fontUnit = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, GraphicsUnit>(_ => _.FontUnit, GraphicsUnit.Point);
      var foreColor = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(_ => _.ForegroundColor, null);
      var backColor = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(_ => _.BackgroundColor, null);
      var effectType = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, EffectType>(_ => _.EffectType, EffectType.NONE);
      var effectColor = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, string>(_ => _.EffectColor, null);
      var foreOpacity = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, double?>(_ => _.ForegroundOpacity, null);
      var backOpacity = attribute.GetPropertyOrDefault<RegisterHighlighterAttribute, double?>(_ => _.BackgroundOpacity, null);

      return new HighlighterAttributes(
        fontFamily != null ? new FontFamily(fontFamily) : UNDEFINED_FONT_FAMILY,
        (int) fontStyle,
        fontSize,
        fontUnit,
        RegisterHighlighterAttribute.ColorOfString(foreColor),
        RegisterHighlighterAttribute.ColorOfString(backColor),
        new Effect(effectType, RegisterHighlighterAttribute.ColorOfString(effectColor)),
        foreOpacity,
        backOpacity);
    }
  }
}
