/*
 * Bundles how a span of text is drawn: its font, foreground and background colors, an optional
 * tooltip and an Effect. It is a mutable struct that is copied on assignment, so setting a
 * property on a copy obtained from elsewhere leaves the stored value unchanged.
 */
using System.Drawing;
using JetBrains.TextControl.Markup;

namespace JetBrains.TextControl
{
  public struct TextAttributes
  {
    private Effect myEffect;

    private FontAttributes myFont;
    private Color myColor;
    private Color myBackgroundColor;
    private string myToolTip;

    /// <summary>
    /// Leaves the tooltip null.
    /// </summary>
    public TextAttributes(FontAttributes font, Color color, Color backgroundColor, Effect effect)
      : this(font, color, backgroundColor, null, effect)
    {}

    public TextAttributes(FontAttributes font, Color color, Color backgroundColor, string tooltip, Effect effect)
    {
      myFont = font;
      myColor = color;
      myBackgroundColor = backgroundColor;
      myToolTip = tooltip;
      myEffect = effect;
    }

    public FontAttributes FontAttributes
    {
      get { return myFont; }
      set { myFont = value; }
    }

    public Color Color
    {
      get { return myColor; }
      set { myColor = value; }
    }

    public Color BackgroundColor
    {
      get { return myBackgroundColor; }
      set { myBackgroundColor = value; }
    }

    public string ToolTip
    {
      get { return myToolTip; }
      set { myToolTip = value; }
    }

    public Effect Effect
    {
      get { return myEffect; }
      set { myEffect = value; }
    }
  }
}
