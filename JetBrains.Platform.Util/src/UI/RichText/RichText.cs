using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Text;
using System.Windows.Forms;
using System.Xml;

namespace JetBrains.UI.RichText
{
  /// <summary>
  /// A line of text made of runs, each in its own <see cref="TextStyle"/>. Append changes the instance; Trim, Split and the like
  /// return new ones.
  /// </summary>
  public class RichText
  {
    private readonly List<RichString> myParts = new List<RichString>();
    private readonly StringBuilder myText = new StringBuilder();

    private const TextFormatFlags ourFormatFlags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

    public RichText()
    {
    }

    public RichText(string text)
      : this(text, TextStyle.Default)
    {
    }

    public RichText(string text, TextStyle style)
    {
      Append(text, style);
    }

    /// <summary>
    /// A new empty instance on each call, since a rich text can be appended to.
    /// </summary>
    public static RichText Empty
    {
      get { return new RichText(); }
    }

    public string Text
    {
      get { return myText.ToString(); }
    }

    public int Length
    {
      get { return myText.Length; }
    }

    public bool IsEmpty
    {
      get { return myText.Length == 0; }
    }

    public static implicit operator RichText(string text)
    {
      return new RichText(text);
    }

    /// <summary>
    /// The plain text; null for null.
    /// </summary>
    public static explicit operator string(RichText text)
    {
      return text == null ? null : text.Text;
    }

    public static bool IsNullOrEmpty(RichText text)
    {
      return text == null || text.IsEmpty;
    }

    /// <summary>
    /// A copy with the same runs; appending to it leaves this instance as it is.
    /// </summary>
    public RichText Clone()
    {
      return new RichText().Append(this);
    }

    /// <summary>
    /// Adds a run at the end, joined to the last one when the style is the same; an empty or null string adds nothing.
    /// </summary>
    public RichText Append(string text, TextStyle style)
    {
      if (string.IsNullOrEmpty(text))
        return this;
      int last = myParts.Count - 1;
      if (last >= 0 && myParts[last].Style == style)
        myParts[last] = new RichString(myParts[last].Text + text, style);
      else
        myParts.Add(new RichString(text, style));
      myText.Append(text);
      return this;
    }

    public RichText Append(RichText text)
    {
      if (text == null)
        throw new ArgumentNullException("text");
      foreach (RichString part in text.GetFormattedParts())
        Append(part.Text, part.Style);
      return this;
    }

    public IList<RichString> GetFormattedParts()
    {
      return myParts.AsReadOnly();
    }

    /// <summary>
    /// Colours the characters of the range; the other parts of their styles stay.
    /// </summary>
    public RichText SetForeColor(Color color, int start, int length)
    {
      return SetStyleOfRange(start, length,
        style => new TextStyle(style.FontStyle, color, style.BackgroundColor, style.Effect, style.EffectColor));
    }

    /// <summary>
    /// Gives the characters of the range the font style (bold, italic...); their colours stay.
    /// </summary>
    public RichText SetStyle(FontStyle fontStyle, int start, int length)
    {
      return SetStyleOfRange(start, length,
        style => new TextStyle(fontStyle, style.ForegroundColor, style.BackgroundColor, style.Effect, style.EffectColor));
    }

    private RichText SetStyleOfRange(int start, int length, Func<TextStyle, TextStyle> change)
    {
      if (start < 0 || start > Length)
        throw new ArgumentOutOfRangeException("start", start, "The start must be within the text.");
      if (length < 0 || start + length > Length)
        throw new ArgumentOutOfRangeException("length", length, "The range must be within the text.");

      var parts = new List<RichString>(myParts);
      myParts.Clear();
      myText.Length = 0;
      int offset = 0;
      foreach (RichString part in parts)
      {
        int partEnd = offset + part.Text.Length;
        int from = Math.Min(Math.Max(start, offset), partEnd);
        int to = Math.Max(Math.Min(start + length, partEnd), from);
        Append(part.Text.Substring(0, from - offset), part.Style);
        Append(part.Text.Substring(from - offset, to - from), change(part.Style));
        Append(part.Text.Substring(to - offset), part.Style);
        offset = partEnd;
      }
      return this;
    }

    /// <summary>
    /// The characters from start on, with their styles.
    /// </summary>
    public RichText Substring(int start, int length)
    {
      if (start < 0 || start > Length)
        throw new ArgumentOutOfRangeException("start", start, "The start must be within the text.");
      if (length < 0 || start + length > Length)
        throw new ArgumentOutOfRangeException("length", length, "The range must be within the text.");

      var result = new RichText();
      int offset = 0;
      foreach (RichString part in myParts)
      {
        int from = Math.Max(start, offset);
        int to = Math.Min(start + length, offset + part.Text.Length);
        if (from < to)
          result.Append(part.Text.Substring(from - offset, to - from), part.Style);
        offset += part.Text.Length;
      }
      return result;
    }

    /// <summary>
    /// Cuts the text in two at the given position: the characters before it and the rest.
    /// </summary>
    public RichText[] Split(int position)
    {
      return new[] {Substring(0, position), Substring(position, Length - position)};
    }

    public RichText TrimStart()
    {
      string text = Text;
      int start = text.Length - text.TrimStart().Length;
      return Substring(start, Length - start);
    }

    public RichText TrimEnd()
    {
      return Substring(0, Text.TrimEnd().Length);
    }

    public RichText Trim()
    {
      return TrimStart().TrimEnd();
    }

    /// <summary>
    /// The size of the text drawn on one line with the font of the render parameters, each run in its own font style.
    /// </summary>
    public Size GetSize(Graphics g, RenderParams renderParams)
    {
      if (g == null)
        throw new ArgumentNullException("g");
      if (renderParams == null)
        throw new ArgumentNullException("renderParams");

      int width = 0;
      int height = renderParams.Font.Height;
      foreach (RichString part in myParts)
      {
        Size size = MeasurePart(g, renderParams, part.Text, part.Style);
        width += size.Width;
        height = Math.Max(height, size.Height);
      }
      return new Size(width, height);
    }

    /// <summary>
    /// The index of the character under the horizontal position x (from the left of the text), or <see cref="Length"/> when x is past its end.
    /// </summary>
    public int GetIndexFromPoint(Graphics g, RenderParams renderParams, int x)
    {
      if (g == null)
        throw new ArgumentNullException("g");
      if (renderParams == null)
        throw new ArgumentNullException("renderParams");

      int index = 0;
      int left = 0;
      foreach (RichString part in myParts)
      {
        int partWidth = MeasurePart(g, renderParams, part.Text, part.Style).Width;
        if (left + partWidth <= x)
        {
          left += partWidth;
          index += part.Text.Length;
          continue;
        }
        // The character under x is the first one whose end lies past x.
        for (int i = 1; i <= part.Text.Length; i++)
        {
          if (left + MeasurePart(g, renderParams, part.Text.Substring(0, i), part.Style).Width > x)
            return index + i - 1;
        }
        return index + part.Text.Length;
      }
      return index;
    }

    /// <summary>
    /// Paints the text on one line from the top-left corner of the rectangle, clipped to it; each run in its own style, with the
    /// render parameters' override colours taking precedence over the run's and the neutral foreground standing in for a missing one.
    /// </summary>
    public void Draw(Graphics g, Rectangle rect, RenderParams renderParams)
    {
      if (g == null)
        throw new ArgumentNullException("g");
      if (renderParams == null)
        throw new ArgumentNullException("renderParams");

      GraphicsState state = g.Save();
      try
      {
        g.SetClip(rect, CombineMode.Intersect);
        int height = GetSize(g, renderParams).Height;
        int x = rect.Left;
        foreach (RichString part in myParts)
        {
          if (x >= rect.Right)
            break;
          x += DrawPart(g, renderParams, part, new Point(x, rect.Top), height);
        }
      }
      finally
      {
        g.Restore(state);
      }
    }

    /// <summary>
    /// Paints one run at the point and returns its width.
    /// </summary>
    private static int DrawPart(Graphics g, RenderParams renderParams, RichString part, Point location, int height)
    {
      if (part.Text.Length == 0)
        return 0;
      TextStyle style = part.Style;
      Size size = MeasurePart(g, renderParams, part.Text, style);
      var bounds = new Rectangle(location, new Size(size.Width, height));

      Color background = FirstColor(renderParams.OverrideBackgroundColor, style.BackgroundColor, Color.Empty);
      if (!background.IsEmpty)
      {
        using (var brush = new SolidBrush(background))
          g.FillRectangle(brush, bounds);
      }

      Color foreground = FirstColor(renderParams.OverrideForegroundColor, style.ForegroundColor, renderParams.NeutralForegroundColor);
      if (foreground.IsEmpty)
        foreground = SystemColors.ControlText;
      using (var font = new Font(renderParams.Font, renderParams.Font.Style | renderParams.FontStyle | style.FontStyle))
      {
        if (renderParams.TextRenderingMethod == TextRenderingMethod.Gdi)
          TextRenderer.DrawText(g, part.Text, font, location, foreground, ourFormatFlags);
        else
        {
          using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
          using (var brush = new SolidBrush(foreground))
          {
            format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
            g.DrawString(part.Text, font, brush, location, format);
          }
        }
      }

      TextStyle.EffectStyle effect = style.Effect != TextStyle.EffectStyle.NoEffect ? style.Effect : renderParams.Effect;
      if (effect != TextStyle.EffectStyle.NoEffect)
      {
        Color effectColor = FirstColor(style.EffectColor, renderParams.EffectColor, foreground);
        using (var pen = new Pen(effectColor))
        {
          int y = effect == TextStyle.EffectStyle.StrikeOut ? bounds.Top + height / 2 : bounds.Bottom - 1;
          if (effect == TextStyle.EffectStyle.WeavyUnderline)
          {
            // A zigzag two pixels high, one step every two pixels.
            for (int x = bounds.Left; x < bounds.Right - 1; x += 2)
            {
              bool up = (x - bounds.Left) / 2 % 2 == 0;
              g.DrawLine(pen, x, up ? y : y - 1, x + 2, up ? y - 1 : y);
            }
          }
          else
            g.DrawLine(pen, bounds.Left, y, bounds.Right - 1, y);
        }
      }
      return size.Width;
    }

    private static Color FirstColor(Color first, Color second, Color third)
    {
      return !first.IsEmpty ? first : !second.IsEmpty ? second : third;
    }

    private static Size MeasurePart(Graphics g, RenderParams renderParams, string text, TextStyle style)
    {
      if (text.Length == 0)
        return Size.Empty;
      using (var font = new Font(renderParams.Font, renderParams.Font.Style | renderParams.FontStyle | style.FontStyle))
      {
        if (renderParams.TextRenderingMethod == TextRenderingMethod.Gdi)
          return TextRenderer.MeasureText(g, text, font, new Size(int.MaxValue, int.MaxValue), ourFormatFlags);
        using (var format = (StringFormat)StringFormat.GenericTypographic.Clone())
        {
          format.FormatFlags |= StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
          SizeF size = g.MeasureString(text, font, PointF.Empty, format);
          return new Size((int)Math.Ceiling(size.Width), (int)Math.Ceiling(size.Height));
        }
      }
    }

    public void Dump(XmlWriter writer)
    {
      writer.WriteStartElement("RichText");
      foreach (RichString part in myParts)
      {
        writer.WriteStartElement("RichString");
        writer.WriteAttributeString("Text", part.Text);
        part.Style.Dump(writer);
        writer.WriteEndElement();
      }
      writer.WriteEndElement();
    }

    /// <summary>
    /// The runs as XML, for diagnostics.
    /// </summary>
    public string DumpToString()
    {
      var builder = new StringBuilder();
      using (XmlWriter writer = XmlWriter.Create(builder, JetBrains.Util.XmlWriterEx.WriterSettings))
        Dump(writer);
      return builder.ToString();
    }

    /// <summary>
    /// Equal when the runs are equal: the same pieces of text in the same styles.
    /// </summary>
    public override bool Equals(object obj)
    {
      var other = obj as RichText;
      if (other == null || other.myParts.Count != myParts.Count)
        return false;
      for (int i = 0; i < myParts.Count; i++)
        if (myParts[i].Text != other.myParts[i].Text || myParts[i].Style != other.myParts[i].Style)
          return false;
      return true;
    }

    public override int GetHashCode()
    {
      return Text.GetHashCode();
    }

    public override string ToString()
    {
      return Text;
    }
  }
}
