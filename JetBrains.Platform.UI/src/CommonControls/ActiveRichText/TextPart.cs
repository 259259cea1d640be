/*
 * Immutable run of text with one font, two color names and an optional link anchor.
 */
using System;

namespace JetBrains.CommonControls.ActiveRichText
{
  /// <summary>
  /// Represents one part of the active text: one line with one font
  /// </summary>
  public class TextPart
  {
    private readonly FontInfo myFontInfo;
    /// <summary>
    /// Color names are resolved by ActiveText.GetColor: a leading @ refers to the color scheme,
    /// otherwise a known color name.
    /// </summary>
    private readonly string myForeColor;
    private readonly string myBackColor;
    private readonly string myText;
    /// <summary>
    /// Null for plain text; ActiveText.GetAnchor reports a link only for parts where this is set.
    /// </summary>
    private readonly string myAnchor;

    public String Text
    {
      get { return myText; }
    }

    public FontInfo FontInfo
    {
      get { return myFontInfo; }
    }

    public string ForeColor
    {
      get { return myForeColor; }
    }

    public string BackColor
    {
      get { return myBackColor; }
    }

    public string Anchor
    {
      get { return myAnchor; }
    }

    public TextPart(FontInfo fontInfo, string foreColor, string backColor, String text, String anchor)
    {
      myFontInfo = fontInfo;
      myForeColor = foreColor;
      myBackColor = backColor;
      myText = text;
      myAnchor = anchor;
    }

    public TextPart(FontInfo fontInfo, string foreColor, string backColor, String text) : this(fontInfo, foreColor,
      backColor, text, null)
    {
    }
  }
}
