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
