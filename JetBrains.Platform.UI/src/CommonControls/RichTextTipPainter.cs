/*
 * Measures and paints a block of rich text into the bounds a host assigns, line by line and run by
 * run. The text block and the render params live in observable properties. The constructor wires
 * each property's change into both WantsResize and GottenDirty, so a host listening to them can
 * re-measure and repaint. GetDesiredSize measures the whole block against a limit, SetBounds
 * stores where Paint draws, and Paint walks each line's formatted parts from left to right.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.CommonControls
{
  /// <summary>
  /// Windowless painter for a tooltip showing a block of rich text, its lines one under another. Any
  /// change to the text or to the render params asks the host to re-measure and repaint.
  /// </summary>
  public class RichTextTipPainter : IWindowlessControl, IConstrainableControl, IHaveRenderParams
  {
    /// <summary>
    /// NoPrefix keeps '&amp;' as literal text, SingleLine keeps each run on one row, and NoPadding
    /// stops extra space being added around each drawn run.
    /// </summary>
    private const TextFormatFlags ourFormatFlags = TextFormatFlags.NoPadding | TextFormatFlags.NoPrefix | TextFormatFlags.SingleLine;

    [NotNull]
    private readonly IProperty<RichTextBlock> myRichTextBlock = new Property<RichTextBlock>("RichTextBlock", new RichTextBlock());

    [NotNull]
    private readonly IProperty<RenderParams> myRenderParams = new Property<RenderParams>("RenderParams", JetBrains.UI.RenderParams.Empty);

    private Rectangle myBounds;
    private readonly SimpleSignal myGottenDirty = new SimpleSignal("GottenDirty");
    private readonly ISimpleSignal myWantsResize = new SimpleSignal("WantsResize");

    public RichTextTipPainter([NotNull] RichTextBlock richtextblock, [NotNull] RenderParams renderparams)
    {
      if (richtextblock == null) throw new ArgumentNullException("richtextblock");
      if (renderparams == null) throw new ArgumentNullException("renderparams");
      // The values are assigned before the change signals are wired, so this first assignment
      // raises neither a resize nor a repaint.
      RichTextBlock.Value = richtextblock;
      RenderParams.Value = renderparams;
      RichTextBlock.Change.FlowInto(WantsResize);
      RichTextBlock.Change.FlowInto(GottenDirty);
      RenderParams.Change.FlowInto(WantsResize);
      RenderParams.Change.FlowInto(GottenDirty);
    }

    public RichTextTipPainter([NotNull] string text)
      : this(new RichTextBlock(text), JetBrains.UI.RenderParams.Empty)
    {
    }

    public RichTextTipPainter([NotNull] RichTextBlock richtextblock)
      : this(richtextblock, JetBrains.UI.RenderParams.Empty)
    {
    }

    /// <summary>
    /// The text takes the tooltip colour of the theme current at creation.
    /// </summary>
    public RichTextTipPainter([NotNull] RichTextBlock richtextblock, [NotNull] IColorThemeManager themeManager)
      : this(richtextblock, CreateRenderParams(themeManager))
    {
    }

    [NotNull]
    private static RenderParams CreateRenderParams([NotNull] IColorThemeManager themeManager)
    {
      if (themeManager == null) throw new ArgumentNullException("themeManager");
      return new RenderParams { NeutralForegroundColor = themeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.TooltipForeground) };
    }

    [NotNull]
    public IProperty<RichTextBlock> RichTextBlock
    {
      get { return myRichTextBlock; }
    }

    public IProperty<RenderParams> RenderParams
    {
      get { return myRenderParams; }
    }

    public Size GetDesiredSize(IGraphicsContainer gc, Size limit)
    {
      // The size comes from the whole block measured with the current render params, then passed
      // through Constrain with the host's limit.
      return RichTextBlock.Value.GetSize(gc.Graphics, RenderParams.Value).Constrain(limit);
    }

    /// <summary>
    /// Draws the lines from the top left of the bounds set last; a run takes the render params'
    /// override color when there is one, else its own color, else the neutral one.
    /// </summary>
    public void Paint([NotNull] Graphics g)
    {
      if (g == null) throw new ArgumentNullException("g");
      var renderparams = RenderParams.Value;
      var block = RichTextBlock.Value;
      int y = myBounds.Top;
      foreach (RichText line in block.Lines)
      {
        int x = myBounds.Left;
        foreach (RichString part in line.GetFormattedParts())
        {
          // Each part is wrapped as a RichText of its own, only so its width and height can be
          // measured with its style.
          var run = new RichText(part.Text, part.Style);
          var size = run.GetSize(g, renderparams);
          var color = !renderparams.OverrideForegroundColor.IsEmpty ? renderparams.OverrideForegroundColor :
            !part.Style.ForegroundColor.IsEmpty ? part.Style.ForegroundColor : renderparams.NeutralForegroundColor;
          // The font style adds up the base font's style, the params' style and the part's style,
          // so bold from any of them shows. Each run's font is disposed right after it is drawn.
          using (var font = new Font(renderparams.Font, renderparams.Font.Style | renderparams.FontStyle | part.Style.FontStyle))
            TextRenderer.DrawText(g, part.Text, font, new Rectangle(x, y, size.Width, size.Height), color, ourFormatFlags);
          // Runs sit side by side, each one starting where the previous run's measured width
          // ended.
          x += size.Width;
        }
        y += line.GetSize(g, renderparams).Height + block.Parameters.InterlineSpacing;
      }
    }

    public void SetBounds(IGraphicsContainer gc, Rectangle bounds)
    {
      // Only stored, with no signal raised. Paint uses only the left and top edges, so text is not
      // clipped to the width or height.
      myBounds = bounds;
    }

    /// <summary>
    /// Layout results are ignored, because Paint works out every position itself.
    /// </summary>
    public void SetLayout(LayoutResult layout)
    {
    }

    /// <summary>
    /// The painter is never auto-activated, and setting the property throws.
    /// </summary>
    public bool AutoActivate
    {
      get { return false; }
      set { throw new NotSupportedException(); }
    }

    public Rectangle Bounds
    {
      get { return myBounds; }
    }

    public ISimpleSignal GottenDirty
    {
      get { return myGottenDirty; }
    }

    public ISimpleSignal WantsResize
    {
      get { return myWantsResize; }
    }

    public override string ToString()
    {
      // Returns the block's Text, without styles.
      return RichTextBlock.Value.Text;
    }
  }
}
