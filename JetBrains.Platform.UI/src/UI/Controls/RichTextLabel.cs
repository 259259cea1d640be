using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.UI.RichText;

namespace JetBrains.UI.Controls
{
  /// <summary>
  /// A WinForms label that shows rich text: a block of lines, each made of runs in their own style.
  /// Lines are wrapped to the width of the control (less its padding); with AutoSize, the default,
  /// the control takes the size of its unwrapped text.
  /// </summary>
  public class RichTextLabel : Control
  {
    [NotNull] private RichTextBlock myRichTextBlock = new RichTextBlock();

    [NotNull] private RenderParams myRenderParams;

    public RichTextLabel()
    {
      SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer |
        ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
      SetStyle(ControlStyles.Selectable, false);
      TabStop = false;
      // Sized by its text, as the grids it is put in size their rows and columns by their children.
      AutoSize = true;
      myRenderParams = new RenderParams { Font = Font };
    }

    public RichTextLabel([NotNull] JetBrains.UI.RichText.RichText richText)
      : this()
    {
      RichText = richText;
    }

    public RichTextLabel([NotNull] RichTextBlock richTextBlock)
      : this()
    {
      RichTextBlock = richTextBlock;
    }

    public RichTextLabel([NotNull] RichTextBlock richTextBlock, Padding margin)
      : this(richTextBlock)
    {
      Margin = margin;
    }

    /// <summary>
    /// The text shown; line breaks in the text start new lines of the block.
    /// </summary>
    [NotNull]
    public JetBrains.UI.RichText.RichText RichText
    {
      get
      {
        var result = new JetBrains.UI.RichText.RichText();
        for (int i = 0; i < myRichTextBlock.Lines.Count; i++)
        {
          if (i > 0)
            result.Append("\n", TextStyle.Default);
          result.Append(myRichTextBlock.Lines[i]);
        }
        return result;
      }
      set
      {
        if (value == null) throw new ArgumentNullException("value");
        RichTextBlock = SplitLines(value);
      }
    }

    [NotNull]
    public RichTextBlock RichTextBlock
    {
      get { return myRichTextBlock; }
      set
      {
        if (value == null) throw new ArgumentNullException("value");
        myRichTextBlock = value;
        base.Text = RichText.Text;
        OnContentChanged();
      }
    }

    /// <summary>
    /// Font, font style and colours the text is measured and painted with.
    /// </summary>
    [NotNull]
    public RenderParams RenderParams
    {
      get { return myRenderParams; }
      set
      {
        if (value == null) throw new ArgumentNullException("value");
        myRenderParams = value;
        OnContentChanged();
      }
    }

    /// <summary>
    /// Setting the plain text replaces the rich text with it, in the default style.
    /// </summary>
    public override string Text
    {
      get { return base.Text; }
      set { RichText = new JetBrains.UI.RichText.RichText(value ?? ""); }
    }

    /// <summary>
    /// The padded size of the text wrapped to the proposed width; a zero or unbounded width leaves
    /// the lines unwrapped.
    /// </summary>
    public override Size GetPreferredSize(Size proposedSize)
    {
      using (var bitmap = new Bitmap(1, 1))
      using (Graphics g = Graphics.FromImage(bitmap))
      {
        RichTextBlock block = myRichTextBlock;
        if (proposedSize.Width > 0 && proposedSize.Width < int.MaxValue)
          block = RichTextBlockFormatter.Format(block, Math.Max(1, proposedSize.Width - Padding.Horizontal), g, myRenderParams);
        Size size = block.GetSize(g, myRenderParams);
        return new Size(size.Width + Padding.Horizontal, size.Height + Padding.Vertical);
      }
    }

    protected override void OnPaddingChanged(EventArgs e)
    {
      base.OnPaddingChanged(e);
      OnContentChanged();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
      base.OnPaint(e);

      Rectangle area = Rectangle.FromLTRB(Padding.Left, Padding.Top, ClientSize.Width - Padding.Right, ClientSize.Height - Padding.Bottom);
      if (area.Width <= 0 || area.Height <= 0)
        return;

      Graphics g = e.Graphics;
      // Text without a colour of its own takes the control's.
      RenderParams renderParams = myRenderParams;
      if (renderParams.NeutralForegroundColor.IsEmpty)
      {
        renderParams = renderParams.Clone();
        renderParams.NeutralForegroundColor = Enabled ? ForeColor : SystemColors.GrayText;
      }
      RichTextBlock block = RichTextBlockFormatter.Format(myRichTextBlock, area.Width, g, myRenderParams);
      ContentAlignment alignment = block.Parameters.Alignment;

      // Vertical placement of the whole block follows the block's alignment too.
      Size blockSize = block.GetSize(g, myRenderParams);
      int y = area.Top;
      if ((alignment & (ContentAlignment.MiddleLeft | ContentAlignment.MiddleCenter | ContentAlignment.MiddleRight)) != 0)
        y += (area.Height - blockSize.Height) / 2;
      else if ((alignment & (ContentAlignment.BottomLeft | ContentAlignment.BottomCenter | ContentAlignment.BottomRight)) != 0)
        y += area.Height - blockSize.Height;

      foreach (JetBrains.UI.RichText.RichText line in block.Lines)
      {
        Size lineSize = line.GetSize(g, myRenderParams);
        int x = area.Left;
        if ((alignment & (ContentAlignment.TopCenter | ContentAlignment.MiddleCenter | ContentAlignment.BottomCenter)) != 0)
          x += (area.Width - lineSize.Width) / 2;
        else if ((alignment & (ContentAlignment.TopRight | ContentAlignment.MiddleRight | ContentAlignment.BottomRight)) != 0)
          x += area.Width - lineSize.Width;

        line.Draw(g, new Rectangle(x, y, Math.Min(lineSize.Width, area.Right - x), lineSize.Height), renderParams);

        y += lineSize.Height + block.Parameters.InterlineSpacing;
        if (y >= area.Bottom)
          break;
      }
    }

    /// <summary>
    /// An auto-sized label takes its new preferred size at once, so callers can read its size
    /// right after changing the text.
    /// </summary>
    private void OnContentChanged()
    {
      if (AutoSize)
      {
        Size = GetPreferredSize(Size.Empty);
        if (Parent != null)
          Parent.PerformLayout(this, "Bounds");
      }
      Invalidate();
    }

    /// <summary>
    /// Cuts the text at its line breaks into the lines of a block; the breaks themselves are dropped.
    /// </summary>
    [NotNull]
    private static RichTextBlock SplitLines([NotNull] JetBrains.UI.RichText.RichText text)
    {
      var block = new RichTextBlock();
      JetBrains.UI.RichText.RichText rest = text;
      for (int index = rest.Text.IndexOf('\n'); index >= 0; index = rest.Text.IndexOf('\n'))
      {
        JetBrains.UI.RichText.RichText line = rest.Substring(0, index);
        block.Add(line.Text.EndsWith("\r") ? line.Substring(0, line.Length - 1) : line);
        rest = rest.Substring(index + 1, rest.Length - index - 1);
      }
      block.Add(rest);
      return block;
    }
  }
}
