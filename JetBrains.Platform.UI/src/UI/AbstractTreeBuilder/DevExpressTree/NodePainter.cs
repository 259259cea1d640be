/*
 * Draws and measures tree cells made of a row of icons followed by rich text, and maps mouse
 * positions back to an icon or to the text. Paint lays icons out from the cell's left edge, leaves
 * a 2-pixel gap, then centres the text vertically. The width, height and hit-test methods repeat
 * that layout so their rectangles match what is drawn. All calls share one RenderParams instance;
 * its font is refreshed from the tree control on each access, and Paint resets and overrides its
 * colours for every cell. Icons are drawn from their current bitmap but measured at 96 dpi.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using DevExpress.Utils;
using DevExpress.XtraTreeList;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Icons;

namespace JetBrains.UI.AbstractTreeBuilder.DevExpressTree
{
  public class NodePainter
  {
    /// <summary>
    /// Each access copies in the control's current font, so measuring and painting follow font
    /// changes without rebuilding the painter.
    /// </summary>
    protected RenderParams RenderParams
    {
      get
      {
        myRenderParams.Font = myTreeControl.Font;
        return myRenderParams;
      }
    }

    public NodePainter([NotNull] DevExpressTreeControl treeControl, [NotNull] FontsManager fontsManager, [NotNull] IThemedIconManager themedIconManager)
    {
      if (treeControl == null)
        throw new ArgumentNullException("treeControl");

      if (fontsManager == null)
        throw new ArgumentNullException("fontsManager");

      if (themedIconManager == null)
        throw new ArgumentNullException("themedIconManager");

      myTreeControl = treeControl;
      myRenderParams = new RenderParams();
      myThemedIconManager = themedIconManager;
    }

    /// <summary>
    /// When the row has layout info and full-row selection is on, this uses the appearance the
    /// control computed for the row, so selected rows keep their highlight. Otherwise the node's
    /// own colour replaces the default row colour unless it is Color.Empty.
    /// </summary>
    public Color RowBackColor(DevExpressTreeNode node)
    {
      var backColor = myTreeControl.Appearance.Row.BackColor;
      var rowInfo = myTreeControl.ViewInfo.RowsInfo[node];
      if (rowInfo != null && myTreeControl.FullRowSelect)
        backColor = rowInfo.PaintAppearance.BackColor;
      else
      {
        var rowBackColor = node.RowBackColor;
        if (rowBackColor != Color.Empty)
          backColor = rowBackColor;
      }
      return backColor;
    }

    public virtual bool Paint(ITreeCellPresentation cell, bool selected, bool focused, CustomDrawNodeCellEventArgs args)
    {
      if (cell == null)
        throw new ArgumentNullException("cell");

      if (args == null)
        throw new ArgumentNullException("args");

      var graphics = args.Graphics;
      var bounds = args.Bounds;
      var grayed = !cell.Node.DevExpressTreeControl.Enabled;
      var backColor = RowBackColor((DevExpressTreeNode)args.Node);

      // The fill starts one pixel left of the bounds and is one pixel wider, so it also covers the
      // pixel column just left of the cell.
      using (Brush brs = new SolidBrush(backColor))
        graphics.FillRectangle(brs, new Rectangle(bounds.Left - 1, bounds.Top, bounds.Width + 1, bounds.Height));

      int rectLeft = bounds.Left;
      if (cell.Images.Count > 0)
      {
        foreach (var pim in cell.Images)
        {
          var image = myThemedIconManager.Icons[pim.Icon].CurrentGdipBitmapNotSure();

          // Each icon is centred vertically; for example, a 16-pixel icon in a 20-pixel row is
          // drawn 2 pixels below the top. When the control is disabled, icons are drawn greyed
          // against the row background.
          if (grayed)
            ControlPaint.DrawImageDisabled(graphics, image, rectLeft, bounds.Top + (bounds.Height - image.Height) / 2, backColor);
          else
            graphics.DrawImageUnscaled(image, rectLeft, bounds.Top + (bounds.Height - image.Height) / 2, image.Width, image.Height);

          rectLeft += image.Width;
        }
        // Gap between the last icon and the text; TextRectangleHitTest and TextHitTest add the
        // same 2 pixels.
        rectLeft += 2;
      }

      var size = cell.GetRichTextSize(graphics, RenderParams);

      // The selection fill and focus rectangle cover only the measured text width, while the
      // caption rectangle reaches the cell's right edge.
      var backgroundRect = new Rectangle(rectLeft, bounds.Top, size.Width, bounds.Height);
      int captionTop = bounds.Top + (bounds.Height - size.Height) / 2;
      var captionRect = new Rectangle(rectLeft, captionTop, bounds.Right - rectLeft, size.Height);

      // Colours left by the previous cell are cleared first, because the RenderParams object is
      // shared across cells.
      RenderParams.ResetColors();
      RenderParams.ExpectedBackgroundColorHintMode = ExpectedBackgroundColorHintMode.Override;
      RenderParams.ExpectedBackgroundColorHint = myTreeControl.Appearance.Empty.BackColor;

      if (grayed)
        RenderParams.OverrideForegroundColor = SystemColors.GrayText;
      else if (selected)
      {
        // Selected colours depend on whether the tree currently has focus.
        var appearance = cell.Node.TreeList.HasFocus
          ? myTreeControl.Appearance.SelectedRow
          : myTreeControl.Appearance.HideSelectionRow;

        using (Brush brush = new SolidBrush(appearance.BackColor))
          graphics.FillRectangle(brush, backgroundRect);
        RenderParams.NeutralBackgroundColor = appearance.BackColor;
        RenderParams.NeutralForegroundColor = appearance.ForeColor;
        RenderParams.ExpectedBackgroundColorHint = appearance.BackColor;
      }

      cell.RichText.Draw(graphics, captionRect, RenderParams);
      // The focus rectangle is two pixels wider than the text background, one pixel on each side.
      if (focused)
        ControlPaint.DrawFocusRectangle(graphics, new Rectangle(backgroundRect.Left - 1, backgroundRect.Top, backgroundRect.Width + 2, backgroundRect.Height));
      return true;
    }

    /// <summary>
    /// Height is the taller of the text and any icon, plus a 2-pixel margin; for example, 15-pixel
    /// text and a 16-pixel icon give 18.
    /// </summary>
    public virtual int GetCellHeight(ITreeCellPresentation cell, Graphics graphics)
    {
      if (cell == null)
        throw new ArgumentNullException("cell");

      if (graphics == null)
        throw new ArgumentNullException("graphics");

      var size = cell.GetRichTextSize(graphics, RenderParams);

      int height = size.Height;
      foreach (var presentableItemImage in cell.Images)
        height = Math.Max(height, myThemedIconManager.Icons[presentableItemImage.Icon].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi).Height);

      return height + ourImageMargin;
    }

    /// <summary>
    /// Width is the text width, plus the 2-pixel margin and each icon's width when there are icons;
    /// for example, 50-pixel text with two 16-pixel icons gives 84.
    /// </summary>
    public virtual int GetCellWidth(ITreeCellPresentation cell, Graphics graphics)
    {
      if (cell == null)
        throw new ArgumentNullException("cell");

      if (graphics == null)
        throw new ArgumentNullException("graphics");

      var size = cell.GetRichTextSize(graphics, RenderParams);

      int width = size.Width;
      if (cell.Images.Count > 0)
      {
        width += ourImageMargin;
        foreach (var presentableItemImage in cell.Images)
          width += myThemedIconManager.Icons[presentableItemImage.Icon].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi).Width;
      }

      return width;
    }

    /// <summary>
    /// Walks the icons left to right with the same vertical centring as Paint, and returns the
    /// first one whose rectangle contains pos along with that rectangle. When none does, imageRect
    /// is Rectangle.Empty and the result is null.
    /// </summary>
    public virtual PresentableItemImage ImageHitTest(DevExpressTreeNode node, Rectangle cellBounds, Point pos, out Rectangle imageRect)
    {
      if (node == null)
        throw new ArgumentNullException("node");

      int rectLeft = cellBounds.Left;
      foreach (var pim in node.Images)
      {
        var image = myThemedIconManager.Icons[pim.Icon].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi);
        imageRect = new Rectangle(rectLeft, cellBounds.Top + (cellBounds.Height - image.Height) / 2, image.Width, image.Height);
        if (imageRect.Contains(pos))
          return pim;

        rectLeft += image.Width;
      }

      imageRect = Rectangle.Empty;
      return null;
    }

    /// <summary>
    /// The rectangle spans the full cell height and the measured text width. A screen graphics
    /// context is used because no paint context is available here.
    /// </summary>
    public virtual bool TextRectangleHitTest(DevExpressTreeNode node, Rectangle cellBounds, Point pos, out Rectangle textRect)
    {
      if (node == null)
        throw new ArgumentNullException("node");

      int rectLeft = cellBounds.Left;
      if (node.Images.Count > 0)
      {
        foreach (var pim in node.Images)
          rectLeft += myThemedIconManager.Icons[pim.Icon].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi).Width;
        rectLeft += 2;
      }
      using (var lightGraphicsContainer = GraphicsContainer.FromScreen())
        textRect = new Rectangle(rectLeft, cellBounds.Top, node.GetRichTextSize(lightGraphicsContainer.Graphics, RenderParams).Width, cellBounds.Height);
      return textRect.Contains(pos);
    }

    /// <summary>
    /// Unlike TextRectangleHitTest, the rectangle is only as tall as the text and is centred as in
    /// Paint, so points above or below the text miss.
    /// </summary>
    public virtual bool TextHitTest(DevExpressTreeNode node, Rectangle cellBounds, Point pos, out Rectangle textRect)
    {
      if (node == null)
        throw new ArgumentNullException("node");

      int rectLeft = cellBounds.Left;
      if (node.Images.Count > 0)
      {
        foreach (var pim in node.Images)
          rectLeft += myThemedIconManager.Icons[pim.Icon].MeasureGdip(RasterizationResolution.DeviceIndependent96dpi).Width;
        rectLeft += 2;
      }
      using (var lightGraphicsContainer = GraphicsContainer.FromScreen())
      {
      var size = node.GetRichTextSize(lightGraphicsContainer.Graphics, RenderParams);
      textRect = new Rectangle(rectLeft, cellBounds.Top + (cellBounds.Height - size.Height) / 2, size.Width, size.Height);
      }
      return textRect.Contains(pos);
    }

    /// <summary>
    /// Used as the padding in GetCellHeight and the icon-to-text gap in GetCellWidth; Paint and the
    /// hit tests use a literal 2 for the same gap.
    /// </summary>
    private const int ourImageMargin = 2;

    private readonly DevExpressTreeControl myTreeControl;
    private readonly RenderParams myRenderParams;
    private readonly IThemedIconManager myThemedIconManager;
  }
}
