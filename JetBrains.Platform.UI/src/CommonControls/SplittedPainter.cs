/*
 * Paints the caption strip of a SplittedPanel through the DevExpress group painter hooks. The
 * strip is filled with a toolbar colour, underlined with a shadow line, and the panel's
 * presentable item is drawn inside it. Measuring and drawing build their render parameters the
 * same way, so CalcCaptionContentHeight and DrawCaption use the same font and trimming. Both need
 * the panel's owner and its themed icon manager; without them nothing is drawn and a fixed height
 * is used.
 */
using System.Drawing;
using System.Diagnostics.CodeAnalysis;
using DevExpress.Utils.Drawing;
using DevExpress.XtraEditors;
using System.Windows.Forms;
using JetBrains.UI;
using JetBrains.UI.Icons;

namespace JetBrains.CommonControls
{
  internal class SplittedPainter : GroupObjectPainter
  {
    public SplittedPainter(SplittedPanel panel)
      : base(panel)
    {
      myPanel = panel;
    }

    protected override void DrawCaption(GroupObjectInfoArgs info)
    {
      // Without an owner or icon manager the item cannot be rendered, so not even the background
      // is painted.
      if (myPanel.Owner == null || myPanel.Owner.ThemedIconManager == null)
        return;

      RenderParams renderParams = CreateRenderParams();
      Rectangle bounds = info.CaptionBounds;
      Rectangle rect = bounds;
      Graphics g = info.Graphics;

      if (rect.IsEmpty)
        return;

      using ( Brush bkgBrush = new SolidBrush( myColorTable.ToolStripGradientMiddle ) )
        g.FillRectangle(bkgBrush, rect);
      g.DrawLine(SystemPens.ButtonShadow, rect.Left, rect.Bottom - 1, rect.Right - 1, rect.Bottom - 1);

      {
        // Insets 2 px on the left, top and right and 3 px at the bottom, above the separator line;
        // e.g. 100x22 bounds give 96x17.
        Rectangle captionRect = new Rectangle(bounds.Left + 2, bounds.Top + 2, bounds.Width - 4, bounds.Height - 5);
        PresentableItemRenderer.Render(g, myPanel.PresentableItem, captionRect, renderParams,
          myPanel.Owner.ThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
      }
    }

    private RenderParams CreateRenderParams()
    {
      RenderParams renderParams = new RenderParams();
      renderParams.Font = myPanel.Font;
      renderParams.Trimming = StringTrimming.EllipsisCharacter;
      return renderParams;
    }

    [SuppressMessage("Microsoft.Design", "CA1031:DoNotCatchGeneralExceptionTypes")]
    protected override int CalcCaptionContentHeight(GroupObjectInfoArgs info)
    {
      // Fallback height when the item cannot be measured, matching the early return in
      // DrawCaption.
      if (myPanel.Owner == null || myPanel.Owner.ThemedIconManager == null)
        return 16;
      Graphics g = info.Graphics;
      RenderParams renderParams = CreateRenderParams();
      int h = PresentableItemRenderer.Measure(g, myPanel.PresentableItem, renderParams,
        myPanel.Owner.ThemedIconManager, RasterizationResolution.DeviceIndependent96dpi).Height;
      // An item that measures zero height collapses the caption instead of keeping the padding.
      if (h == 0)
        return 0;
      // Adds back the 2 + 3 px that DrawCaption trims; e.g. 17 measured gives 22.
      return h + 5;
    }

    private readonly SplittedPanel myPanel;
    private readonly ProfessionalColorTable myColorTable = new VsSpecialColorTable();
  }
}
