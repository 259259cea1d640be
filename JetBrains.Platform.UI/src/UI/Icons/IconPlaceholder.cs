/*
 * Provides a 16x16 placeholder icon in two forms, a GDI+ Bitmap and a WPF DrawingImage, each drawn
 * the same way on first access and cached in a static field. The picture is a 14x16 plate centered
 * horizontally, with a 1-pixel frame using dark system colors, an inner strip on the bottom and
 * right, a light fill and a red diagonal cross at its center. The system colors are read once,
 * when each cached form is first built.
 */
using System.Drawing;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.UI.Avalon;
using JetBrains.Util;
using WinApi = System.Windows.Forms;
using GdipSize = System.Drawing.Size;
using Point = System.Windows.Point;
using Rectangle = System.Drawing.Rectangle;
using Size = System.Windows.Size;
using SystemColors = System.Windows.SystemColors;
using Brushes = System.Windows.Media.Brushes;
using Pen = System.Windows.Media.Pen;
using System.Windows.Media;
using Thread = System.Threading.Thread;

namespace JetBrains.UI.Icons
{
  /// <summary>
  /// Local static container for Icon Placeholder.
  /// </summary>
  public static class IconPlaceholder
  {
    /// <summary>
    /// Null until first access; after that it holds the shared bitmap.
    /// </summary>
    private static Bitmap myIconPlaceholderGdip;

    [NotNull]
    public static Bitmap IconPlaceholderGdip
    {
      get
      {
        if (myIconPlaceholderGdip != null)
          return myIconPlaceholderGdip;

        // Premultiplied ARGB bitmap; pixels that are not painted stay transparent, which leaves
        // the 1-pixel columns on either side of the plate empty.
        var bmpIconPlaceholder = new Bitmap(16, 16, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);

        using (var gr = Graphics.FromImage(bmpIconPlaceholder))
        {
          var rcIcon = new Rectangle(new System.Drawing.Point(), new GdipSize(16, 16));
          // Centering 14 pixels of width within 16 leaves (16 - 14) / 2 = 1 pixel on the left and
          // right, and no margin vertically.
          var rcPlate = Rects.AlignCenter(new GdipSize(14, 16), rcIcon);

          var rcBound = rcPlate;
          // Dock receives rcBound by ref, and each strip painted here comes off its edge, so the
          // final fill covers only what is left inside the frame.
          gr.FillRectangle(SystemBrushes.ControlDarkDark, Rects.Dock(ref rcBound, WinApi.DockStyle.Bottom, 1));
          gr.FillRectangle(SystemBrushes.ControlDark, Rects.Dock(ref rcBound, WinApi.DockStyle.Top, 1));
          gr.FillRectangle(SystemBrushes.ControlDarkDark, Rects.Dock(ref rcBound, WinApi.DockStyle.Right, 1));
          gr.FillRectangle(SystemBrushes.ControlDark, Rects.Dock(ref rcBound, WinApi.DockStyle.Left, 1));

          // A second inner strip on the bottom and right, in the plain Control color, deepens the
          // lower-right edge.
          gr.FillRectangle(SystemBrushes.Control, Rects.Dock(ref rcBound, WinApi.DockStyle.Bottom, 1));
          gr.FillRectangle(SystemBrushes.Control, Rects.Dock(ref rcBound, WinApi.DockStyle.Right, 1));

          gr.FillRectangle(SystemBrushes.ControlLightLight, rcBound);

          var rcCross = Rects.AlignCenter(new GdipSize(5, 5), rcPlate);
          // The cross is drawn twice, the second copy shifted one pixel right, so its lines come
          // out two pixels wide.
          Rectangle[] warCrosses = {rcCross, new Rectangle(rcCross.Location + new GdipSize(1, 0), rcCross.Size)};

          foreach (var rc in warCrosses)
          {
            gr.DrawLine(Pens.Red, Rects.Collapse(rc, new Anchoring2D(Anchoring.NearWithin, Anchoring.NearWithin)), Rects.Collapse(rc, new Anchoring2D(Anchoring.FarWithin, Anchoring.FarWithin)));
            gr.DrawLine(Pens.Red, Rects.Collapse(rc, new Anchoring2D(Anchoring.NearWithin, Anchoring.FarWithin)), Rects.Collapse(rc, new Anchoring2D(Anchoring.FarWithin, Anchoring.NearWithin)));
          }
        }

        // The barrier orders all drawing on the bitmap before the field write, so a thread that
        // sees the field set sees a finished picture; concurrent first calls may each build their
        // own bitmap.
        Thread.MemoryBarrier();
        myIconPlaceholderGdip = bmpIconPlaceholder;
        return bmpIconPlaceholder;
      }
    }

    private static DrawingImage myIconPlaceholderAvalon;

    [NotNull]
    public static DrawingImage IconPlaceholderAvalon
    {
      get
      {
        if (myIconPlaceholderAvalon != null)
          return myIconPlaceholderAvalon;

        // Repeats the GDI+ layout with WPF geometry: the same plate, frame strips and fill, each
        // as a filled rectangle.
        var rcIcon = new Rect(new Point(), new Size(16, 16));
        var rcPlate = Rects.AlignCenter(new Size(14, 16), rcIcon);

        var rcBound = rcPlate;
        var dg = new DrawingGroup();
        dg.Children.Add(new GeometryDrawing(SystemColors.ControlDarkDarkBrush, null, new RectangleGeometry(Rects.Dock(ref rcBound, System.Windows.Controls.Dock.Bottom, 1))));
        dg.Children.Add(new GeometryDrawing(SystemColors.ControlDarkBrush, null, new RectangleGeometry(Rects.Dock(ref rcBound, System.Windows.Controls.Dock.Top, 1))));
        dg.Children.Add(new GeometryDrawing(SystemColors.ControlDarkDarkBrush, null, new RectangleGeometry(Rects.Dock(ref rcBound, System.Windows.Controls.Dock.Right, 1))));
        dg.Children.Add(new GeometryDrawing(SystemColors.ControlDarkBrush, null, new RectangleGeometry(Rects.Dock(ref rcBound, System.Windows.Controls.Dock.Left, 1))));

        dg.Children.Add(new GeometryDrawing(SystemColors.ControlBrush, null, new RectangleGeometry(Rects.Dock(ref rcBound, System.Windows.Controls.Dock.Bottom, 1))));
        dg.Children.Add(new GeometryDrawing(SystemColors.ControlBrush, null, new RectangleGeometry(Rects.Dock(ref rcBound, System.Windows.Controls.Dock.Right, 1))));
        dg.Children.Add(new GeometryDrawing(SystemColors.ControlLightLightBrush, null, new RectangleGeometry(rcBound)));

        var rcCross = Rects.AlignCenter(new Size(5, 5), rcPlate);
        var pg = new PathGeometry();
        pg.Figures.Add(new PathFigure(Rects.Collapse(rcCross, new Anchoring2D(Anchoring.NearWithin, Anchoring.NearWithin)), new[] { new LineSegment(Rects.Collapse(rcCross, new Anchoring2D(Anchoring.FarWithin, Anchoring.FarWithin)), true) }, false));
        pg.Figures.Add(new PathFigure(Rects.Collapse(rcCross, new Anchoring2D(Anchoring.NearWithin, Anchoring.FarWithin)), new[] { new LineSegment(Rects.Collapse(rcCross, new Anchoring2D(Anchoring.FarWithin, Anchoring.NearWithin)), true) }, false));
        // A single pen of width 2 gives the cross the thickness that the GDI+ version gets from
        // its shifted second pass.
        dg.Children.Add(new GeometryDrawing(null, new Pen(Brushes.Red, 2), pg));

        var imageSource = new DrawingImage(dg).Freezed();

        // The full fence orders the construction before publication of the image, as for the
        // bitmap above.
        Thread.MemoryBarrier();
        myIconPlaceholderAvalon = imageSource;
        return imageSource;
      }
    }
  }
}
