/*
 * Converts a rich text block to an HTML fragment. Each formatted part of each line becomes a span
 * whose inline style is built from the part's background color, effect, font style and foreground
 * color. The part's text is escaped by HtmlEncode, and every line is closed with a br tag.
 * HtmlEncode is public and can also be used on its own: it escapes markup characters and turns
 * characters above 0x9F into numeric references.
 */
using System.Drawing;
using System.Drawing.Text;
using System.Globalization;
using System.Text;

namespace JetBrains.UI.RichText
{
  public static class RichTextBlockToHtml
  {
    /// <summary>
    /// A color equal to Color.Empty adds no style. Color components are written with the invariant
    /// culture, so the CSS numbers never use locale formatting. A part with no styling still gets
    /// an empty attribute, as in &lt;span style=""&gt;text&lt;/span&gt;.
    /// </summary>
    public static string ToHtml(this RichTextBlock block)
    {
      StringBuilder sb = new StringBuilder();

      foreach (RichText line in block.Lines)
      {
        foreach (RichString part in line.GetFormattedParts())
        {
          sb.Append("<span style=\"");

          // background color
          if (part.Style.BackgroundColor != Color.Empty)
          {
            sb.Append(@"background-color:rgb(")
              .Append(
                part.Style.BackgroundColor.R.ToString(CultureInfo.InvariantCulture)).
              Append(",").
              Append(part.Style.BackgroundColor.G.ToString(
                CultureInfo.InvariantCulture)).Append(",").
              Append(
                part.Style.BackgroundColor.B.ToString(CultureInfo.InvariantCulture)).
              Append(");");
          }

          // effect
          if (part.Style.Effect != TextStyle.EffectStyle.NoEffect)
          {
            // Straight and wavy underlines both render as a plain CSS underline. Any other effect
            // value adds nothing.
            switch (part.Style.Effect)
            {
              case TextStyle.EffectStyle.StraightUnderline:
              case TextStyle.EffectStyle.WeavyUnderline:
                sb.Append(@"text-decoration: underline;");
                break;
              case TextStyle.EffectStyle.StrikeOut:
                sb.Append(@"text-decoration: line-through;");
                break;
            }
          }

          // font
          if (part.Style.FontStyle != FontStyle.Regular)
          {
            // FontStyle is a flags enum, so each flag is tested separately, and Bold|Italic yields
            // both declarations. Strikeout and Underline together write two text-decoration
            // declarations, and CSS keeps the later one.
            FontStyle fs = part.Style.FontStyle;
            if ((fs & FontStyle.Bold) == FontStyle.Bold)
              sb.Append(@"font-weight: bold;");
            if ((fs & FontStyle.Italic) == FontStyle.Italic)
              sb.Append(@"font-style: italic;");
            if ((fs & FontStyle.Strikeout) == FontStyle.Strikeout)
              sb.Append(@"text-decoration: line-through;");
            if ((fs & FontStyle.Underline) == FontStyle.Underline)
              sb.Append(@"text-decoration: underline;");
          }

          // font color
          if (part.Style.ForegroundColor != Color.Empty)
          {
            sb
              .Append(@"color:rgb(")
              .Append(part.Style.ForegroundColor.R.
                        ToString(CultureInfo.InvariantCulture)).Append(",")
              .Append(
                part.Style.ForegroundColor.G.ToString(CultureInfo.InvariantCulture)).
              Append(",")
              .Append(part.Style.ForegroundColor.B.ToString(
                CultureInfo.InvariantCulture)).Append(@");");
          }

          // Only the text is encoded; the style values come from numeric color components and
          // fixed strings.
          sb.Append("\">").Append(HtmlEncode(part.Text)).Append(@"</span>");
        }
        // Every line, including the last one, is followed by a line break.
        sb.Append(@"<br/>");
      }

      return sb.ToString();
    }

    public static string HtmlEncode(string text)
    {
      // Null input returns null, not an empty string. The builder is presized to the input length,
      // which is the smallest possible output.
      if (text == null)
        return null;

      StringBuilder sb = new StringBuilder(text.Length);

      int length = text.Length;
      for (int i = 0; i < length; i++)
      {
        // Each of the four markup characters is replaced, and continue skips the numeric check
        // below. The single quote is not escaped.
        switch (text[i])
        {
          case '<':
            sb.Append("&lt;");
            continue;

          case '>':
            sb.Append("&gt;");
            continue;

          case '"':
            sb.Append("&quot;");
            continue;

          case '&':
            sb.Append("&amp;");
            continue;
        }
        // Characters above 0x9F become numeric references, e.g. 'é' (233) becomes "&#233;";
        // control characters pass through unchanged.
        if (text[i] > '\x009f')
        {
          sb.Append("&#");
          sb.Append(((int)text[i]).ToString(CultureInfo.InvariantCulture));
          sb.Append(";");
        }
        else
        {
          sb.Append(text[i]);
        }
      }

      return sb.ToString();
    }
  }
}
