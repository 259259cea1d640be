using System;
using System.Collections.Generic;
using System.Drawing;

namespace JetBrains.UI.RichText
{
  /// <summary>
  /// Lines of rich text laid out one under another with the block's <see cref="RichTextBlockParameters"/>.
  /// </summary>
  public class RichTextBlock
  {
    private readonly List<RichText> myLines = new List<RichText>();
    private RichTextBlockParameters myParameters;

    public RichTextBlock()
      : this(RichTextBlockParameters.Default)
    {
    }

    public RichTextBlock(RichTextBlockParameters parameters)
    {
      myParameters = parameters;
    }

    public RichTextBlock(RichText line)
      : this(line, RichTextBlockParameters.Default)
    {
    }

    public RichTextBlock(RichText line, RichTextBlockParameters parameters)
      : this(parameters)
    {
      Add(line);
    }

    public RichTextBlockParameters Parameters
    {
      get { return myParameters; }
      set { myParameters = value; }
    }

    public IList<RichText> Lines
    {
      get { return myLines; }
    }

    /// <summary>
    /// The plain text of the lines, joined by line breaks.
    /// </summary>
    public string Text
    {
      get { return string.Join("\n", myLines.ConvertAll(line => line.Text).ToArray()); }
    }

    /// <summary>
    /// A block of the one line.
    /// </summary>
    public static implicit operator RichTextBlock(RichText line)
    {
      return new RichTextBlock(line);
    }

    /// <summary>
    /// A block of the one line of plain text.
    /// </summary>
    public static implicit operator RichTextBlock(string line)
    {
      return new RichTextBlock(new RichText(line));
    }

    /// <summary>
    /// The lines as one rich text, joined by line breaks.
    /// </summary>
    public RichText RichText
    {
      get
      {
        var result = new RichText();
        for (int i = 0; i < myLines.Count; i++)
        {
          if (i > 0)
            result.Append("\n", TextStyle.Default);
          result.Append(myLines[i]);
        }
        return result;
      }
    }

    public static bool IsNullOrEmpty(RichTextBlock block)
    {
      return block == null || block.myLines.TrueForAll(line => line.IsEmpty);
    }

    /// <summary>
    /// A block with the same parameters and copies of the lines.
    /// </summary>
    public RichTextBlock Clone()
    {
      var result = new RichTextBlock(myParameters);
      foreach (RichText line in myLines)
        result.Add(line.Clone());
      return result;
    }

    public void Add(RichText line)
    {
      if (line == null)
        throw new ArgumentNullException("line");
      myLines.Add(line);
    }

    public void AddLines(RichTextBlock block)
    {
      if (block == null)
        throw new ArgumentNullException("block");
      myLines.AddRange(block.Lines);
    }

    /// <summary>
    /// Paints the lines one under another from the top of the rectangle, clipped to it, each placed across the rectangle as
    /// the block's alignment says.
    /// </summary>
    public void Draw(Graphics g, Rectangle rect, RenderParams renderParams)
    {
      if (g == null)
        throw new ArgumentNullException("g");
      if (renderParams == null)
        throw new ArgumentNullException("renderParams");

      ContentAlignment alignment = myParameters.Alignment;
      bool center = (alignment & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0;
      bool right = (alignment & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0;
      int y = rect.Top;
      foreach (RichText line in myLines)
      {
        if (y >= rect.Bottom)
          break;
        Size size = line.GetSize(g, renderParams);
        int x = rect.Left;
        if (center)
          x += (rect.Width - size.Width) / 2;
        else if (right)
          x += rect.Width - size.Width;
        var lineRect = Rectangle.Intersect(rect, new Rectangle(x, y, size.Width, size.Height));
        if (!lineRect.IsEmpty)
          line.Draw(g, new Rectangle(x, y, lineRect.Right - x, lineRect.Bottom - y), renderParams);
        y += size.Height + myParameters.InterlineSpacing;
      }
    }

    /// <summary>
    /// The widest line by the sum of line heights, with the interline spacing between lines.
    /// </summary>
    public Size GetSize(Graphics g, RenderParams renderParams)
    {
      int width = 0;
      int height = 0;
      foreach (RichText line in myLines)
      {
        Size size = line.GetSize(g, renderParams);
        width = Math.Max(width, size.Width);
        height += size.Height;
      }
      if (myLines.Count > 1)
        height += (myLines.Count - 1) * myParameters.InterlineSpacing;
      return new Size(width, height);
    }
  }
}
