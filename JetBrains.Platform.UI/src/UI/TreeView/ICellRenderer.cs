/*
 * Renders one tree view cell for an untyped data object. It measures, paints and hit-tests the
 * cell, and supplies its images, text, text bounds, tooltip area and tooltip painter. Every member
 * takes the data object, so one renderer can serve many cells.
 */
using System.Collections.Generic;
using System.Drawing;
using JetBrains.UI.Icons;
using JetBrains.CommonControls;

namespace JetBrains.UI.TreeView
{
  public interface ICellRenderer
  {
    IEnumerable<IconId> GetImages(object data);
    Rectangle GetTextBounds(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams);

    /// <summary>
    /// isAnimationSupported is false when the caller omits it.
    /// </summary>
    void Render(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams,
      bool isAnimationSupported = false);

    Size Measure(Graphics graphics, object data, RenderParams renderParams);

    /// <summary>
    /// Returns an object for the part that was hit and passes that part's rectangle out through
    /// hitRect.
    /// </summary>
    object HitTest(Graphics graphics, Point point, Rectangle bounds, object data,
      RenderParams renderParams, out Rectangle hitRect);

    Rectangle GetToolTipRectangle(Graphics graphics, Rectangle bounds, object data, RenderParams renderParams);
    IWindowlessControl GetToolTipPainter(object data, RenderParams renderParams);
    string GetText(object data);
  }
}
