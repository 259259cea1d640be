/*
 * Renders a RichTextBlock as a tree cell with no icons and no clickable regions. Sizing and
 * drawing delegate to the block's GetSize and Draw. The text bounds take the measured width at the
 * cell's location and height, and the tooltip rectangle reuses them. The tooltip shows the block
 * itself.
 */
using System.Collections.Generic;
using System.Drawing;
using JetBrains.CommonControls;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;
using JetBrains.Util;

namespace JetBrains.UI.TreeView
{
  public class CellRendererRichTextBlock : ICellRenderer
  {
    #region ICellRenderer members

    public IEnumerable<IconId> GetImages(object data)
    {
      return EmptyList<IconId>.InstanceList;
    }

    public Rectangle GetTextBounds(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams)
    {
      RichTextBlock richTextBlock = (RichTextBlock) data;
      Size size = richTextBlock.GetSize(graphics, renderParams);
      // Only the width comes from measurement. For example, a 90-pixel-wide block in a cell at (0,
      // 40) of height 18 yields (0, 40, 90, 18).
      return new Rectangle(bounds.Location, new Size(size.Width, bounds.Height));
    }

    public void Render(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams, bool isAnimationSupported)
    {
      RichTextBlock richTextBlock = (RichTextBlock) data;
      richTextBlock.Draw(graphics, bounds, renderParams);
    }

    public Size Measure(Graphics graphics, object data, RenderParams renderParams)
    {
      var richText = (RichTextBlock) data;
      return richText.GetSize(graphics, renderParams);
    }

    public object HitTest(Graphics graphics, Point point, Rectangle bounds, object data, RenderParams renderParams, out Rectangle hitRect)
    {
      // There are no interactive parts: the hit rectangle is empty and the result is null.
      hitRect = Rectangle.Empty;
      return null;
    }

    public Rectangle GetToolTipRectangle(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams)
    {
      return GetTextBounds(graphics, bounds, data, renderParams);
    }

    public IWindowlessControl GetToolTipPainter(object data, RenderParams renderParams)
    {
      // The block itself is passed, not a wrapper, together with a cloned renderParams.
      return WindowlessControl.Create((RichTextBlock) data, renderParams.Clone());
    }

        public string GetText(object data)
        {
            var richTextBlock = (RichTextBlock) data;
            return richTextBlock.Text;
        }

    #endregion
  }
}
