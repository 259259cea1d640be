/*
 * Renders PresentableItemBlock cell data for a tree view through the ICellRenderer contract. Each
 * member casts the untyped data to PresentableItemBlock and delegates layout, drawing, hit testing
 * and tooltip bounds to PresentableItemBlockRenderer with the stored icon manager. Unlike the
 * single-item renderer, no resolution argument is passed. Rendering never animates.
 */
using System.Collections.Generic;
using System.Drawing;
using JetBrains.CommonControls;
using JetBrains.UI.Icons;

namespace JetBrains.UI.TreeView
{
    public class CellRendererPresentableItemBlock : ICellRenderer
  {
    private readonly IThemedIconManager myThemedIconManager;

    public CellRendererPresentableItemBlock(IThemedIconManager themedIconManager)
    {
      myThemedIconManager = themedIconManager;
    }

    #region ICellRenderer members

      /// <summary>
      /// The cast runs lazily on first enumeration, because this is an iterator.
      /// </summary>
      public IEnumerable<IconId> GetImages(object data)
      {
        PresentableItemBlock item = (PresentableItemBlock)data;
        foreach (PresentableItemImage itemImage in item.Images)
          yield return itemImage.Icon;
      }

      public Rectangle GetTextBounds(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams)
      {
        var item = (PresentableItemBlock) data;
        Rectangle textBounds = PresentableItemBlockRenderer.GetTextBounds(graphics, bounds, item, renderParams, myThemedIconManager);
        // Both the left and right edges move out by Padding / 2. Integer division drops the
        // remainder, so padding 5 widens each side by 2.
        textBounds.Inflate(renderParams.Padding / 2, 0);
        return textBounds;
      }

      /// <summary>
      /// isAnimationSupported is ignored; every call draws the same static picture.
      /// </summary>
      public void Render(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams, bool isAnimationSupported)
      {
        var item = (PresentableItemBlock) data;
        PresentableItemBlockRenderer.Render(graphics, item, bounds, renderParams, myThemedIconManager);
      }

      public Size Measure(Graphics graphics, object data, RenderParams renderParams)
      {
        var item = (PresentableItemBlock) data;
        return PresentableItemBlockRenderer.Measure(graphics, item, renderParams, myThemedIconManager);
      }

      public object HitTest(Graphics graphics, Point point, Rectangle bounds, object data, RenderParams renderParams, out Rectangle hitRect)
      {
        var item = (PresentableItemBlock) data;
        return PresentableItemBlockRenderer.HitTest(graphics, point, bounds, item, renderParams, myThemedIconManager, out hitRect);
      }

      public Rectangle GetToolTipRectangle(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams)
      {
        var item = (PresentableItemBlock) data;
        return PresentableItemBlockRenderer.GetRichTextRectangle(graphics, bounds, item, renderParams, myThemedIconManager);
                }

        public IWindowlessControl GetToolTipPainter(object data, RenderParams renderParams)
      {
        // The block's RichText is handed to the tooltip as is, with no cast, together with a
        // cloned renderParams.
        return WindowlessControl.Create(((PresentableItemBlock) data).RichText, renderParams.Clone());
      }

      public string GetText(object data)
      {
        var item = (PresentableItemBlock) data;
        // Returns only the unformatted text.
        return item.RichText.Text;
      }

    #endregion
  }
}
