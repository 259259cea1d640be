/*
 * Paints the parts of a tab strip with GDI+: the strip background, inactive and active pages,
 * scroll arrows, a close glyph and the page content. Every colour is read from the current colour
 * theme through GetThemeColor at paint time, so a theme change shows on the next repaint. The
 * alignment decides which edge of a page or of the strip carries the border line facing the
 * content, and the Top and Bottom cases mirror each other. Each method returns at once for an
 * empty rectangle and disposes the brushes and pens it creates.
 */
using System;
using System.Drawing;
using JetBrains.UI;
using JetBrains.UI.Icons;
using System.Windows.Forms;
using JetBrains.UI.Components.Theming;

namespace JetBrains.CommonControls
{
  public class TabStripRenderer : ITabStripRenderer
  {
    /// <summary>
    /// Source of every colour; it is queried again on each paint call.
    /// </summary>
    readonly IColorThemeManager myThemeManager;
    /// <summary>
    /// Which side of the content the pages sit on. The switch in each draw method depends on it,
    /// and any value other than Top or Bottom makes that method throw ArgumentOutOfRangeException.
    /// </summary>
    readonly TabStripPageAlignment myAlignment;
    /// <summary>
    /// When true, the active page gets clipped corners: edge lines stop two pixels short of each
    /// corner and a single pixel on the diagonal joins them.
    /// </summary>
    readonly bool myDrawTabCaps;
    /// <summary>
    /// Passed through to PresentableItemRenderer to draw page icons.
    /// </summary>
    readonly IThemedIconManager myThemedIconManager;

    /// <summary>
    /// Takes no alignment, so myAlignment keeps the default value of TabStripPageAlignment; the
    /// colour table is not stored.
    /// </summary>
    public TabStripRenderer(ProfessionalColorTable colorTable, IThemedIconManager themedIconManager, IColorThemeManager themeManager)
    {
      myThemeManager = themeManager;
      myThemedIconManager = themedIconManager;
    }

    /// <summary>
    /// All page border drawing follows the alignment given here.
    /// </summary>
    public TabStripRenderer(IColorThemeManager themeManager, TabStripPageAlignment alignment, IThemedIconManager themedIconManager)
    {
      myThemeManager = themeManager;
      myAlignment = alignment;
      myThemedIconManager = themedIconManager;
    }

    /// <summary>
    /// Looks up the current theme on every call instead of caching a colour, so theme switches are
    /// picked up.
    /// </summary>
    private Color GetThemeColor(ThemeColor themeColor)
    {
      return myThemeManager.GetCurrentColorTheme().GetGDIColor(themeColor);
    }

    /// <summary>
    /// Draws the selected page as a filled box open on the side facing the content: with Top
    /// alignment the bottom edge is left undrawn, with Bottom the top edge.
    /// </summary>
    public void DrawPageBackgroundActive(Graphics graphics,
                                         Rectangle bounds,
                                         TabStripPage page,
                                         int index)
    {
      if (bounds.IsEmpty) return;

      using (Brush background = new SolidBrush(GetThemeColor(ThemeColor.TabStripItemActiveBackground)))
        graphics.FillRectangle(background, bounds);

      using (Pen pen = new Pen(GetThemeColor(ThemeColor.TabStripItemActiveBorder), 1f))
      {
        switch (myAlignment)
        {
          // Example with Left 10 and Width 50 (Right 60), no caps: the top line runs from x 10 to
          // 59, the last pixel inside the rectangle; with caps it runs from 12 to 57, leaving two
          // pixels free at each corner.
          case TabStripPageAlignment.Top:
            graphics.DrawLine(pen,
                              bounds.Left + (myDrawTabCaps ? 2 : 0),
                              bounds.Top,
                              bounds.Right - (myDrawTabCaps ? 3 : 1),
                              bounds.Top);

            // Only the first page draws its left edge. Every other page relies on the right edge
            // of its left neighbour, so shared borders are not drawn twice.
            if (index == 0)
              graphics.DrawLine(pen,
                                bounds.Left,
                                bounds.Top + (myDrawTabCaps ? 2 : 0),
                                bounds.Left,
                                bounds.Bottom - 1);

            graphics.DrawLine(pen,
                              bounds.Right - 1,
                              bounds.Top + (myDrawTabCaps ? 2 : 0),
                              bounds.Right - 1,
                              bounds.Bottom - 1);

            // Single pixels at (Left+1, Top+1) and (Right-2, Top+1) join the shortened top line
            // and side lines into a rounded corner.
            if (myDrawTabCaps)
            {
              graphics.DrawLine(pen,
                                bounds.Left + 1,
                                bounds.Top + 1,
                                bounds.Left + 1,
                                bounds.Top + 1);

              graphics.DrawLine(pen,
                                bounds.Right - 2,
                                bounds.Top + 1,
                                bounds.Right - 2,
                                bounds.Top + 1);
            }

            break;

          // Mirror of the Top case: the border runs along Bottom-1 and the side lines stop short
          // of the bottom corners instead.
          case TabStripPageAlignment.Bottom:
            graphics.DrawLine(pen,
                              bounds.Left + (myDrawTabCaps ? 2 : 0),
                              bounds.Bottom - 1,
                              bounds.Right - (myDrawTabCaps ? 3 : 1),
                              bounds.Bottom - 1);

            if (index == 0)
              graphics.DrawLine(pen,
                                bounds.Left,
                                bounds.Top,
                                bounds.Left,
                                bounds.Bottom - (myDrawTabCaps ? 3 : 1));

            graphics.DrawLine(pen,
                              bounds.Right - 1,
                              bounds.Top,
                              bounds.Right - 1,
                              bounds.Bottom - (myDrawTabCaps ? 3 : 1));
            if (myDrawTabCaps)
            {
              graphics.DrawLine(pen,
                                bounds.Left + 1,
                                bounds.Bottom - 2,
                                bounds.Left + 1,
                                bounds.Bottom - 2);

              graphics.DrawLine(pen,
                                bounds.Right - 2,
                                bounds.Bottom - 2,
                                bounds.Right - 2,
                                bounds.Bottom - 2);
            }
            break;

          default:
            throw new ArgumentOutOfRangeException();
        } // switch
      } //using (Pen pen ...
    }

    /// <summary>
    /// Paints an unselected page: a background fill, then a border along the edge facing the
    /// content plus the right edge, so each divider between pages is a single line.
    /// </summary>
    public void DrawPageBackground(Graphics graphics, Rectangle bounds, TabStripPage page, int index)
    {
      if (bounds.IsEmpty) return;

      Brush background;

      switch (myAlignment)
      {
        case TabStripPageAlignment.Top:
          // Both gradient ends use the same colour, so the result is a flat fill; the gradient
          // starts one pixel above the rectangle.
          background = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Point(bounds.Left, bounds.Top - 1),
            new Point(bounds.Left, bounds.Bottom),
            GetThemeColor(ThemeColor.TabStripBackground),
            GetThemeColor(ThemeColor.TabStripBackground));
          break;
        case TabStripPageAlignment.Bottom:
          background = new System.Drawing.Drawing2D.LinearGradientBrush(
            new Point(bounds.Left, bounds.Top - 1),
            new Point(bounds.Left, bounds.Bottom),
            GetThemeColor(ThemeColor.TabStripBackground),
            GetThemeColor(ThemeColor.TabStripBackground));
          break;

        default:
          throw new ArgumentOutOfRangeException();
      }
      // The using releases the brush right after the fill, whichever alignment created it.
      using (background) graphics.FillRectangle(background, bounds);

      // Disposed in the finally block, so the pen is released even when an unknown alignment
      // throws inside the switch.
      Pen pageBorder = new Pen(GetThemeColor(ThemeColor.TabStripItemBorder), 1f);
      try
      {
        switch (myAlignment)
        {
          // Top-aligned pages sit above the content, so their bottom edge is the one that
          // separates them from it.
          case TabStripPageAlignment.Top:
            graphics.DrawLine(pageBorder,
                              bounds.Left,
                              bounds.Bottom - 1,
                              bounds.Right - 1,
                              bounds.Bottom - 1);
            break;
          case TabStripPageAlignment.Bottom:
            graphics.DrawLine(pageBorder, bounds.Left, bounds.Top, bounds.Right - 1, bounds.Top);
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
        // The right edge is drawn for every page, so each divider belongs to the page on its left.
        graphics.DrawLine(pageBorder, bounds.Right - 1, bounds.Top, bounds.Right - 1, bounds.Bottom - 1);
      }
      finally
      {
        if (pageBorder != null)
          ((IDisposable)pageBorder).Dispose();
      }
    }

    /// <summary>
    /// Draws a scroll arrow as a small filled triangle centred in bounds, with a hover box behind
    /// it when hotTrack is set.
    /// </summary>
    public void DrawArrow(Graphics graphics,
                          Rectangle bounds,
                          ArrowDirection direction,
                          bool enabled,
                          bool hotTrack)
    {
      if (bounds.IsEmpty) return;

      if (hotTrack)
      {
        using (Brush back = new SolidBrush(GetThemeColor(ThemeColor.TabStripMouseOverBackground)))
          graphics.FillRectangle(back, bounds);
        using (Pen border = new Pen(GetThemeColor(ThemeColor.TabStripMouseOverBorder)))
          graphics.DrawRectangle(border, bounds);
      }

      // A disabled arrow uses a colour halfway between the strip background and the item
      // foreground, so it looks dimmed.
      using (Brush foreground = new SolidBrush(enabled ? GetThemeColor(ThemeColor.TabStripItemForeground) : myThemeManager.GetCurrentColorTheme().GetGDIColorBlended(ThemeColor.TabStripBackground, ThemeColor.TabStripItemForeground, 0.5)))
      {
        // The centre rounds toward the right: with Left 0 and Width 15, X becomes 7 + 1 = 8; with
        // an even Width 16, X is 8 and no shift is added.
        Point location = new Point(bounds.Left + bounds.Width / 2, bounds.Top + bounds.Height / 2);
        location.X += bounds.Width % 2;

        Point[] points;

        switch (direction)
        {
          // Left and Right arrows span 9 pixels vertically (Y-4 to Y+4) and 4 horizontally; the Up
          // and down arrows are 5 wide and 3 tall.
          case ArrowDirection.Left:
            points = new[]
            {
              new Point(location.X + 2, location.Y - 4),
              new Point(location.X + 2, location.Y + 4),
              new Point(location.X - 2, location.Y)
            };
            break;

          case ArrowDirection.Up:
            points = new[]
            {
              new Point(location.X - 2, location.Y + 1),
              new Point(location.X + 3, location.Y + 1),
              new Point(location.X    , location.Y - 2)
            };
            break;

          case ArrowDirection.Right:
            points = new[]
            {
              new Point(location.X - 2, location.Y - 4),
              new Point(location.X - 2, location.Y + 4),
              new Point(location.X + 2, location.Y    )
            };
            break;

          // Any direction not matched above, including Down, gets the downward triangle.
          default:
            points = new[]
            {
              new Point(location.X - 2, location.Y - 1),
              new Point(location.X + 3, location.Y - 1),
              new Point(location.X    , location.Y + 2)
            };
            break;
        }

        graphics.FillPolygon(foreground, points);
      }
    }

    /// <summary>
    /// Fills the whole strip and draws one separator line along the edge that faces the content: at
    /// Bottom-1 for Top alignment, at Top for Bottom.
    /// </summary>
    public void DrawBackground(Graphics graphics, Rectangle bounds)
    {
      if (bounds.IsEmpty) return;

      using (Brush background = new SolidBrush(GetThemeColor(ThemeColor.TabStripItemBackground)))
        graphics.FillRectangle(background, bounds);
      using (Pen pen = new Pen(GetThemeColor(ThemeColor.TabStripItemBorder), 1f))
      {
        switch (myAlignment)
        {
          case TabStripPageAlignment.Top:
            graphics.DrawLine(pen, bounds.Left, bounds.Bottom - 1, bounds.Right - 1, bounds.Bottom - 1);
            break;
          case TabStripPageAlignment.Bottom:
            graphics.DrawLine(pen, bounds.Left, bounds.Top, bounds.Right - 1, bounds.Top);
            break;
          default:
            throw new ArgumentOutOfRangeException();
        }
      }
    }

    /// <summary>
    /// Renders a page's caption and icon at 96 dpi. A null fFrame draws the static item; a value
    /// draws that animation frame through RenderAnimatedFrame.
    /// </summary>
    public void DrawPresentableItem(
      Graphics g, Rectangle bounds, TabStripPage page, bool isActive,
      RenderParams renderParams, double? fFrame)
    {
      if (bounds.IsEmpty) return;

      if (!fFrame.HasValue)
        PresentableItemRenderer.Render(g, page, bounds, renderParams, myThemedIconManager, RasterizationResolution.DeviceIndependent96dpi);
      else
        PresentableItemRenderer.RenderAnimatedFrame(g, page, bounds, renderParams, myThemedIconManager, fFrame.Value, RasterizationResolution.DeviceIndependent96dpi);
    }

    /// <summary>
    /// Draws a close cross made of two filled parallelograms centred in bounds, with a hover box
    /// behind it when hotTrack is set.
    /// </summary>
    public void DrawCloseGlyph(Graphics g, Rectangle bounds, bool hotTrack)
    {
      if (bounds.IsEmpty) return;

      int thickness = 2;
      Size itemSize = new Size(9, 7);
      Padding outerBorder = new Padding(3, 3, 3, 4);

      // A 9 by 7 cross with padding 3,3,3,4 gives a 15 by 14 outer box. In 20 by 20 bounds at the
      // origin it lands at (2, 3), the integer halves of the spare 5 and 6 pixels.
      Size outerSize = new Size(
        itemSize.Width + outerBorder.Horizontal,
        itemSize.Height + outerBorder.Vertical);

      Rectangle outerRect = new Rectangle(
        bounds.Left + (bounds.Width - outerSize.Width) / 2,
        bounds.Top + (bounds.Height - outerSize.Height) / 2,
        outerSize.Width,
        outerSize.Height);

      if (hotTrack)
      {
        using (Brush back = new SolidBrush(GetThemeColor(ThemeColor.TabStripMouseOverBackground)))
          g.FillRectangle(back, outerRect);

        using (Pen border = new Pen(GetThemeColor(ThemeColor.TabStripMouseOverBorder)))
        {
          // The border is one pixel smaller in both directions because DrawRectangle paints an
          // extra pixel on the right and bottom, which would otherwise fall outside the filled
          // box.
          Rectangle borderRect = new Rectangle(outerRect.X, outerRect.Y, outerRect.Width - 1, outerRect.Height - 1);
          g.DrawRectangle(border, borderRect);
        }
      }

      // Continuing the example, the cross occupies (5, 6) to (14, 13).
      Rectangle rect = new Rectangle(outerRect.Left + outerBorder.Left, outerRect.Top + outerBorder.Top, itemSize.Width, itemSize.Height);
      // One stroke of the cross: a band two pixels wide from the top-left corner to the
      // bottom-right corner.
      Point[] points = new[]
      {
        new Point(rect.Left, rect.Top),
        new Point(rect.Left + thickness, rect.Top),
        new Point(rect.Right, rect.Bottom),
        new Point(rect.Right - thickness, rect.Bottom)
      };

      // The other stroke, mirrored from the top-right corner to the bottom-left.
      Point[] otherPoints = new[]
      {
        new Point(rect.Right - thickness, rect.Top),
        new Point(rect.Right, rect.Top),
        new Point(rect.Left + thickness, rect.Bottom),
        new Point(rect.Left, rect.Bottom)
      };

      using (Brush fillBrush = new SolidBrush(
        GetThemeColor(hotTrack ? ThemeColor.TabStripMouseOverForeground : ThemeColor.TabStripItemActiveForeground)))
      {
        // The caller's smoothing mode is saved and put back, so the high-quality setting used for
        // the diagonal strokes does not carry over into later drawing.
        System.Drawing.Drawing2D.SmoothingMode sm = g.SmoothingMode;
        g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
        g.FillPolygon(fillBrush, points);
        g.FillPolygon(fillBrush, otherPoints);
        g.SmoothingMode = sm;
      }
    }
  }
}
