/*
 * Renders a bare RichText value as a tree cell with no icons and no hit-testable parts. Sizing and
 * drawing go straight to the value's own GetSize and Draw. The text bounds keep the cell's
 * location and height but take the measured width, and the tooltip area is exactly those bounds.
 * Tooltips wrap the value in a RichTextBlock.
 */
using System.Collections.Generic;
using System.Drawing;
using JetBrains.CommonControls;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.UI.TreeView
{
  public class CellRendererRichText : ICellRenderer
  {
    #region ICellRenderer members

    public IEnumerable<IconId> GetImages(object data)
    {
      // Returns the shared empty list, so no per-call allocation is made.
      return EmptyList<IconId>.InstanceList;
    }

    public Rectangle GetTextBounds(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams)
    {
      RichText.RichText richText = (RichText.RichText) data;
      Size size = richText.GetSize(graphics, renderParams);
      // For example, cell bounds (20, 5, 300, 18) and a measured size of 120×16 give (20, 5, 120,
      // 18), with the cell height kept.
      return new Rectangle(bounds.Location, new Size(size.Width, bounds.Height));
    }

    public void Render(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams, bool isAnimationSupported)
    {
      RichText.RichText richText = (RichText.RichText) data;
      richText.Draw(graphics, bounds, renderParams);
    }

    public Size Measure(Graphics graphics, object data, RenderParams renderParams)
    {
      RichText.RichText richText = (RichText.RichText) data;
      return richText.GetSize(graphics, renderParams);
    }

    public object HitTest(Graphics graphics, Point point, Rectangle bounds, object data, RenderParams renderParams, out Rectangle hitRect)
    {
      // Nothing inside the cell is clickable, so the hit rectangle is empty and the result is
      // null.
      hitRect = Rectangle.Empty;
      return null;
    }

    public Rectangle GetToolTipRectangle(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams)
    {
      return GetTextBounds(graphics, bounds, data, renderParams);
    }

    public IWindowlessControl GetToolTipPainter(object data, RenderParams renderParams)
    {
      // Each call builds a new RichTextBlock around the same RichText value.
      return WindowlessControl.Create(new RichTextBlock((RichText.RichText) data), renderParams.Clone());
    }

        public string GetText(object data)
        {
            var richText = (RichText.RichText) data;
            return richText.Text;
        }

    #endregion
  }
}
