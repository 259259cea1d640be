/*
 * Holds mutable display settings for a text control: base text attributes, caret colour, tab size,
 * virtual space, error stripe, current-line highlighting and read-only mode. Copy is a
 * member-by-member clone, so reference-typed members are shared with the original.
 * SIMPLE_TEXT_CONTROL is built once in the static constructor: 10-point generic monospace, black
 * on white, tab size 8, virtual space on, no error stripe.
 */
using System;
using System.Drawing;
using JetBrains.TextControl.Graphics;
using JetBrains.TextControl.Markup;

namespace JetBrains.TextControl
{
  public class TextControlScheme : ICloneable
  {
    static TextControlScheme()
    {
      var attributes = new TextAttributes(new FontAttributes(FontFamily.GenericMonospace, FontStyle.Regular, 10f, GraphicsUnit.Point), Color.Black, Color.White, Effect.EMPTY);
      SIMPLE_TEXT_CONTROL = new TextControlScheme(attributes, Color.Black, 8, true, false) {HighlightCurrentLine = true};
    }

    public TextControlScheme(TextAttributes attributes, Color caretColor, int tabSize, bool isVirtualSpace, bool hasErrorStripe)
    {
      Attributes = attributes;
      CaretColor = caretColor;
      TabSize = tabSize;
      IsVirtualSpace = isVirtualSpace;
      HasErrorStripe = hasErrorStripe;
      // New schemes start with current-line highlighting on and editing allowed; callers change
      // these through the setters.
      HighlightCurrentLine = true;
      ReadOnly = false;
    }

    public TextAttributes Attributes { get; set; }
    public Color CaretColor { get; set; }
    public bool HasErrorStripe { get; set; }
    public bool HighlightCurrentLine { get; set; }
    public bool IsVirtualSpace { get; set; }
    public bool ReadOnly { get; set; }
    public int TabSize { get; set; }

    public TextControlScheme Copy()
    {
      return (TextControlScheme) Clone();
    }

    #region ICloneable Members

    public object Clone()
    {
      return MemberwiseClone();
    }

    #endregion

    internal static readonly TextControlScheme SIMPLE_TEXT_CONTROL;
  }
}
