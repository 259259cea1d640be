/*
 * Draws a tree node as a labelled separator: a horizontal line through the middle of the row,
 * broken by the node's presentable item text. The item comes from the view's model column; when it
 * is missing, Measure returns Size.Empty and the drawing methods paint nothing. The line color
 * comes from a VsSpecialColorTable shared by all instances, and text measurement and layout go
 * through PresentableItemRenderer.
 */
using System;
using System.Drawing;
using JetBrains.CommonControls;
using JetBrains.TreeModels;
using JetBrains.UI.Application;
using JetBrains.UI.Icons;

namespace JetBrains.UI.TreeView
{
  public class SeparatorNodePresenter : ICustomModelNodePresenter
  {
    private readonly IThemedIconManager myThemedIconManager;
    /// <summary>
    /// Static, so one color table serves every separator presenter.
    /// </summary>
    private static readonly VsSpecialColorTable ourTable = new VsSpecialColorTable();

    public SeparatorNodePresenter(IThemedIconManager themedIconManager)
    {
      myThemedIconManager = themedIconManager;
    }

    private static IPresentableItem GetPresentableItem(TreeModelViewNode viewNode)
    {
      return viewNode.GetCellValue(((TreeModelPresentableView)viewNode.TreeModelView).ModelColumn) as IPresentableItem;
    }

    public Size Measure(Graphics g, TreeModelNode modelNode, TreeModelViewNode viewNode, RenderParams renderParams)
    {
      if (g == null)
        throw new ArgumentNullException("g");
      if (modelNode == null)
        throw new ArgumentNullException("modelNode");
      if (viewNode == null)
        throw new ArgumentNullException("viewNode");

      IPresentableItem item = GetPresentableItem(viewNode);
      if (item == null)
        return Size.Empty;

      // Unlike the large section presenter, this keeps the item's natural size with no height
      // scaling.
      return PresentableItemRenderer.Measure(g, item, renderParams, myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
    }

    public void Draw(Graphics g, Rectangle bounds, TreeModelNode modelNode, TreeModelViewNode viewNode, RenderParams renderParams)
    {
      if (g == null)
        throw new ArgumentNullException("g");
      if (modelNode == null)
        throw new ArgumentNullException("modelNode");
      if (viewNode == null)
        throw new ArgumentNullException("viewNode");

      IPresentableItem item = GetPresentableItem(viewNode);
      if (item == null)
        return;

      var textBounds = new Rectangle(bounds.Left + 8, bounds.Top, bounds.Width - 8, bounds.Height);
      using (Pen separatorPen = new Pen(ourTable.ToolStripGradientMiddle))
      {
        // Finds the vertical middle of the row, so Top 0 and Height 20 give y 10.
        int height = bounds.Top + bounds.Height / 2;
        // Draws a short 6-pixel stub to the left of the text, which itself starts 8 pixels in.
        g.DrawLine(separatorPen, bounds.Left, height, bounds.Left + 6, height);
        var actualTextBounds = PresentableItemRenderer.GetRichTextRectangle(g, textBounds, item, renderParams, myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi, false);
        // Resumes 2 pixels after the text's right edge and runs to the end of the row; if the text
        // ends at x 60, the line spans 62 to bounds.Right.
        g.DrawLine(separatorPen, actualTextBounds.Right + 2, height, bounds.Right, height);
      }

      PresentableItemRenderer.Render(g, item, textBounds, renderParams, myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
    }

    public void DrawSelection(Graphics g, Rectangle bounds, TreeModelNode modelNode, TreeModelViewNode viewNode, Color selectionColor, RenderParams renderParams)
    {
      if (g == null)
        throw new ArgumentNullException("g");
      if (modelNode == null)
        throw new ArgumentNullException("modelNode");
      if (viewNode == null)
        throw new ArgumentNullException("viewNode");

      IPresentableItem item = GetPresentableItem(viewNode);
      if (item == null)
        return;

      var textBounds = new Rectangle(bounds.Left + 8, bounds.Top, bounds.Width - 8, bounds.Height);
      var actualTextBounds = PresentableItemRenderer.GetTextBounds(g, textBounds, item, renderParams, myThemedIconManager,
                                                                   RasterizationResolution.DeviceIndependent96dpi);

      // Covers the text width plus twice textBounds.Left, which is bounds.Left + 8, over the full
      // row height.
      using (Brush backgroundBrush = new SolidBrush(selectionColor))
        g.FillRectangle(backgroundBrush, new Rectangle(bounds.X, bounds.Y, actualTextBounds.Width + textBounds.Left * 2,  bounds.Height));
    }
  }
}
