/*
 * Pluggable painting for a tab strip, covering the strip background, active and normal page
 * backgrounds, arrows, close glyphs and each page's presentable item, all drawn into a caller's
 * Graphics and bounds.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.UI;

namespace JetBrains.CommonControls
{

  public interface ITabStripRenderer
  {
    void DrawPageBackgroundActive(Graphics graphics, Rectangle bounds, TabStripPage page, int index);

    void DrawPageBackground(Graphics graphics, Rectangle bounds, TabStripPage page, int index);

    void DrawArrow(Graphics graphics, Rectangle bounds, ArrowDirection direction, bool enabled, bool hotTrack);

    void DrawBackground(Graphics graphics, Rectangle bounds);

    /// <summary>
    /// fFrame is nullable, so implementations must also handle calls that pass no frame value.
    /// </summary>
    void DrawPresentableItem(Graphics g,
      Rectangle bounds,
      TabStripPage page,
      bool isActive,
      RenderParams renderParams,
      double? fFrame);

    void DrawCloseGlyph(Graphics g, Rectangle bounds, bool hotTrack);

  }
}
