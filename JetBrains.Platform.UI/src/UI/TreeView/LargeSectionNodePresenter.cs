/*
 * Draws a tree node as a tall section header: PresentableItemRenderer measures and renders the
 * node's presentable item, and the row height is stretched by a ratio. Measure, Draw and
 * DrawSelection each fetch the item from the view's model column, and they paint nothing or return
 * Size.Empty when the cell holds no presentable item. Draw puts the text near the bottom of the
 * row and underlines the whole row with a two-pixel horizontal gradient in the current theme
 * colors.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using JetBrains.CommonControls;
using JetBrains.TreeModels;
using JetBrains.UI.Application;
using JetBrains.UI.Components.Theming;
using JetBrains.UI.Icons;
using JetBrains.UI.Resources;
using JetBrains.Util;

namespace JetBrains.UI.TreeView
{
  public class LargeSectionNodePresenter : ICustomModelNodePresenter
  {
    private const double DEFAULT_RATIO = 1.7;
    private readonly IThemedIconManager myThemedIconManager;
    private readonly IColorThemeManager myThemeManager;
    /// <summary>
    /// Height multiplier applied in Measure; it stays 1.7 unless the ratio constructor sets it.
    /// </summary>
    private readonly double myRatio = DEFAULT_RATIO;

    public LargeSectionNodePresenter(IColorThemeManager themeManager, IThemedIconManager themedIconManager)
    {
      myThemeManager = themeManager;
      myThemedIconManager = themedIconManager;
    }

    public LargeSectionNodePresenter(double ratio, IColorThemeManager themeManager, IThemedIconManager themedIconManager)
    {
      myRatio = ratio;
      myThemeManager = themeManager;
      myThemedIconManager = themedIconManager;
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

      var result = PresentableItemRenderer.Measure(g, item, renderParams, myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
      // Keeps the width and scales the height, then truncates it; a 16-pixel item with ratio 1.7
      // gives 27.2, so 27.
      return new Size(result.Width, (int)(result.Height * myRatio));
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

      var itemSize = PresentableItemRenderer.Measure(g, item, renderParams, myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
      // Places the text 8 pixels in from the left and 4 above the bottom edge; for bounds (0, 0,
      // 200, 27) and a 16-pixel item this gives (8, 7, 192, 16).
      var textBounds = new Rectangle(bounds.Left + 8, bounds.Bottom - itemSize.Height - 4, bounds.Width - 8, itemSize.Height);

      // A two-pixel strip along the bottom of the row, (0, 25, 200, 2) for the same bounds, is
      // filled below with a gradient from a blend of the tree's foreground and background to the
      // plain background.
      var lineBounds = new Rectangle(bounds.Left, bounds.Bottom - 2, bounds.Width, 2);
      var lineBorderColor = myThemeManager.GetCurrentColorTheme().GetGDIColorBlended(ThemeColor.ToolWindowTreeForeground, ThemeColor.ToolWindowTreeBackground, 0.35);
      var lineFillColor = myThemeManager.GetCurrentColorTheme().GetGDIColor(ThemeColor.ToolWindowTreeBackground);
      using (Brush technologyBrush = new LinearGradientBrush(lineBounds, lineBorderColor, lineFillColor, LinearGradientMode.Horizontal))
        g.FillRectangle(technologyBrush, lineBounds);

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

      var itemSize = PresentableItemRenderer.Measure(g, item, renderParams, myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
      var textBounds = new Rectangle(bounds.Left + 8, bounds.Bottom - itemSize.Height - 4, bounds.Width - 8, itemSize.Height);
      var actualTextBounds = PresentableItemRenderer.GetTextBounds(g, textBounds, item, renderParams, myThemedIconManager,
                                                                   RasterizationResolution.DeviceIndependent96dpi);

      // Highlights from the row's left edge across the measured text width plus twice
      // textBounds.Left; with bounds.X of 0 that is the text width plus 16, so 100 becomes 116.
      using (Brush backgroundBrush = new SolidBrush(selectionColor))
        g.FillRectangle(backgroundBrush, new Rectangle(bounds.X, bounds.Y, actualTextBounds.Width + textBounds.Left * 2,  bounds.Height));
    }

    private static IPresentableItem GetPresentableItem(TreeModelViewNode viewNode)
    {
      // The view must be a TreeModelPresentableView or the cast throws; a cell value that isn't an
      // IPresentableItem yields null.
      return viewNode.GetCellValue(((TreeModelPresentableView)viewNode.TreeModelView).ModelColumn) as IPresentableItem;
    }
  }
}
