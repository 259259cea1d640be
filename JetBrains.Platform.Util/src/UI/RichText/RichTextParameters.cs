/*
 * Holds the font, text style and ellipsis flag for drawing rich text, and can write them out as an
 * XML element.
 */
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace JetBrains.UI.RichText
{
  public class RichTextParameters
  {
    public RichTextParameters()
    {
    }

    /// <summary>
    /// Style falls back to TextStyle.Default and DrawEllipsis stays false.
    /// </summary>
    public RichTextParameters(Font font)
    {
      Font = font;
      Style = TextStyle.Default;
    }

    public RichTextParameters(Font font, TextStyle style)
    {
      Font = font;
      Style = style;
    }

    public RichTextParameters(Font font, TextStyle style, bool drawEllipsis)
    {
      Font = font;
      Style = style;
      DrawEllipsis = drawEllipsis;

    }

    public bool DrawEllipsis { get; set; }

    public Font Font { get; set; }

    public TextStyle Style { get; set; }

    public void Dump(XmlWriter writer)
    {
      // Font and DrawEllipsis become attributes, and Style is written by its own Dump inside a
      // nested element.
      writer.WriteStartElement("RichTextParameters");
      writer.WriteAttributeString("Font", Font.ToString());
      // Invariant culture gives "True" or "False" whatever the locale.
      writer.WriteAttributeString("DrawEllipsis", DrawEllipsis.ToString(CultureInfo.InvariantCulture));
      writer.WriteStartElement("RichTextParameters.Style");
      Style.Dump(writer);
      // Closes the Style element first, then the outer element.
      writer.WriteEndElement();
      writer.WriteEndElement();
    }
  }
}
