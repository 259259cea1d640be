/*
 * Adapts IPresentableItem cell data to the ICellRenderer contract for a tree view. Each member
 * casts the untyped data to IPresentableItem. Layout, drawing, hit testing and tooltip bounds go
 * to PresentableItemRenderer with the stored icon manager and a device-independent 96 dpi
 * resolution. Text bounds are then widened by half the padding on each side. Animated rendering
 * picks its frame from the current tick count offset by the item's hash, so separate items run out
 * of phase.
 */
using System.Collections.Generic;
using System.Drawing;
using JetBrains.CommonControls;
using JetBrains.UI.Icons;
using JetBrains.UI.RichText;

namespace JetBrains.UI.TreeView
{
    public class CellRendererPresentableItem : ICellRenderer
    {
        private readonly IThemedIconManager myThemedIconManager;

        public CellRendererPresentableItem(IThemedIconManager themedIconManager)
        {
            myThemedIconManager = themedIconManager;
        }

        #region ICellRenderer members

        /// <summary>
        /// This is an iterator, so the cast and any invalid-cast failure happen only when
        /// enumeration starts, not at the call. Icons are yielded in the order of the item's
        /// images.
        /// </summary>
        public IEnumerable<IconId> GetImages(object data)
        {
            IPresentableItem item = (IPresentableItem) data;
            foreach (PresentableItemImage itemImage in item.Images)
                yield return itemImage.Icon;
        }

        public Rectangle GetTextBounds(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams)
        {
            var item = (IPresentableItem) data;
            Rectangle textBounds = PresentableItemRenderer.GetTextBounds(graphics, bounds, item, renderParams,
                myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
            // Inflate grows both sides by the amount. For example, padding 6 turns a box at X 10
            // with width 100 into one at X 7 with width 106; the height is unchanged.
            textBounds.Inflate(renderParams.Padding / 2, 0);
            return textBounds;
        }

        public void Render(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams, bool isAnimationSupported)
        {
            var item = (IPresentableItem) data;
            // Without animation support, the static Render path is used and no time value is
            // computed.
            if (isAnimationSupported)
                PresentableItemRenderer.RenderAnimatedFrame(graphics, item, bounds, renderParams, 
                    myThemedIconManager, (System.Environment.TickCount + data.GetHashCode()) * 0.001, RasterizationResolution.DeviceIndependent96dpi);
            else
                PresentableItemRenderer.Render(graphics, item, bounds, renderParams, myThemedIconManager, 
                    RasterizationResolution.DeviceIndependent96dpi);
        }

        public Size Measure(Graphics graphics, object data, RenderParams renderParams)
        {
            var item = (IPresentableItem) data;
            return PresentableItemRenderer.Measure(graphics, item, renderParams, myThemedIconManager,
                RasterizationResolution.DeviceIndependent96dpi);
        }

        public object HitTest(Graphics graphics, Point point, Rectangle bounds, object data, RenderParams renderParams, out Rectangle hitRect)
        {
            var item = (IPresentableItem) data;
            return PresentableItemRenderer.HitTest(graphics, point, bounds, item, renderParams, myThemedIconManager, 
                out hitRect, RasterizationResolution.DeviceIndependent96dpi);
        }

        public Rectangle GetToolTipRectangle(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams)
        {
            var item = (IPresentableItem) data;
            return PresentableItemRenderer.GetRichTextRectangle(graphics, bounds, item, renderParams, myThemedIconManager,
                RasterizationResolution.DeviceIndependent96dpi, true);
        }

        public IWindowlessControl GetToolTipPainter(object data, RenderParams renderParams)
        {
            var item = (IPresentableItem) data;
            // The tooltip needs RichText to actually be a RichTextBlock, or the cast throws. It
            // gets renderParams.Clone() instead of the caller's instance.
            return WindowlessControl.Create((RichTextBlock) item.RichText, renderParams.Clone());
        }

        public string GetText(object data)
        {
            var item = (IPresentableItem) data;
            // The result is the plain text of the rich text, which is what text-based lookups over
            // the cell see.
            return item.RichText.Text;
        }

        #endregion
    }
}
