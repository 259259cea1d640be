/*
 * Lays out and paints a separator row: an empty icon cell, and a label cell that asks for twice
 * the label margin in width and the margin plus separator in height. LayoutTopDown splits the
 * non-gradient area into background above the line, a short background strip at its left, and the
 * separator line along the bottom. Painting fills these after the icon-column gradient.
 */
namespace JetBrains.UI.PopupMenu.Impl
{
  using System.Drawing;
  using System.Windows.Forms;
  using Annotations;

  public class JetPopupMenuSeparatorItemView : JetPopupMenuItemView
  {
    protected Rectangle RNonGradientAboveSep;
    protected Rectangle RNonGradientLefty;
    protected Rectangle RSeparatorBody;

    public JetPopupMenuSeparatorItemView([NotNull] JetPopupMenuItem item, [NotNull] RenderParams renderparamsShared)
      : base(item, renderparamsShared)
    {
    }

    public override Size[] LayoutBottomUp(IGraphicsContainer gc)
    {
      // An empty first cell keeps the separator from widening the icon column.
      return new[]
        {
          Size.Empty,
          new Size(Dim.LabelMargin.Width*2, Dim.Margin.Height + Dim.Separator.Height)
        };
    }

    public override Size LayoutTopDown(Size[] cells, IGraphicsContainer gc)
    {
      base.LayoutTopDown(cells, gc);

      // The separator takes the bottom Dim.Separator.Height rows; everything above it is plain
      // background.
      RNonGradientAboveSep = new Rectangle(RNonGradientPart.Location,
        new Size(RNonGradientPart.Width, RNonGradientPart.Height - Dim.Separator.Height));

      // This background strip, one LabelMargin wide, indents the line away from the icon column.
      RNonGradientLefty = Rectangle.FromLTRB(
        RNonGradientPart.Left, RNonGradientPart.Bottom - Dim.Separator.Height,
        RNonGradientPart.Left + Dim.LabelMargin.Width, RNonGradientPart.Bottom);

      RSeparatorBody = Rectangle.FromLTRB(
        RNonGradientPart.Left + Dim.LabelMargin.Width,
        RNonGradientPart.Bottom - Dim.Separator.Height,
        RNonGradientPart.Right,
        RNonGradientPart.Bottom);
      return RTotal.Size;
    }

    protected override void PaintWithUpperMargin(Graphics g, JetPopupMenuView.ColorSet colors, JetPopupMenuItemViewPresentationFlags flags)
    {
      JetPopupMenuView.ColorSet.FillRectangles(g, colors.IconColumnLeft, colors.IconColumnMiddle, colors.IconColumnRight, Orientation.Horizontal, RGradientPart);

      using (var myb = new SolidBrush(g.GetNearestColor(colors.Background)))
        g.FillRectangles(myb, new[] { RNonGradientAboveSep, RNonGradientLefty });

      using (var myb = new SolidBrush(g.GetNearestColor(colors.Separator)))
        g.FillRectangle(myb, RSeparatorBody);
    }
  }
}
