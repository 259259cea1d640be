using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace JetBrains.UI.Avalon.Controls.ColorPickerDialog
{
  /// <summary>
  /// Shows a bitmap whose pixels come from a function of the relative position: u runs from 0 at the left to 1 at
  /// the right, v from 0 at the top to 1 at the bottom, and the function gives the colour as 0xAARRGGBB (see
  /// <see cref="ColorPickerUtis.ToBgr32"/>). With a fixed pixel size the bitmap is stretched over the element;
  /// without one it has the element's own size. The pixels are computed again only after
  /// <see cref="InvalidatePixels"/> or a change of size.
  /// </summary>
  public class PixelDrawer : FrameworkElement
  {
    private readonly Func<double, double, uint> myFGetPixel;
    private readonly int myFixedWidth;
    private readonly int myFixedHeight;

    private WriteableBitmap myBitmap;
    private bool myIsValid;

    /// <summary>
    /// The bitmap follows the element's size.
    /// </summary>
    public PixelDrawer(Func<double, double, uint> FGetPixel)
      : this(FGetPixel, 0, 0)
    {
    }

    /// <summary>
    /// The bitmap has the given size in pixels (e.g. 256 by 1 for a strip that varies only along u).
    /// </summary>
    public PixelDrawer(Func<double, double, uint> FGetPixel, int width, int height)
    {
      if (FGetPixel == null)
        throw new ArgumentNullException("FGetPixel");
      if (width < 0)
        throw new ArgumentOutOfRangeException("width");
      if (height < 0)
        throw new ArgumentOutOfRangeException("height");

      myFGetPixel = FGetPixel;
      myFixedWidth = width;
      myFixedHeight = height;
    }

    /// <summary>
    /// The function's results have changed: the pixels are computed again on the next render.
    /// </summary>
    public void InvalidatePixels()
    {
      myIsValid = false;
      InvalidateVisual();
    }

    protected override void OnRender(DrawingContext dc)
    {
      base.OnRender(dc);

      int width = myFixedWidth > 0 ? myFixedWidth : (int)Math.Round(RenderSize.Width);
      int height = myFixedHeight > 0 ? myFixedHeight : (int)Math.Round(RenderSize.Height);
      if (width <= 0 || height <= 0)
        return;

      if (myBitmap == null || myBitmap.PixelWidth != width || myBitmap.PixelHeight != height)
      {
        myBitmap = new WriteableBitmap(width, height, 96, 96, PixelFormats.Bgr32, null);
        myIsValid = false;
      }

      if (!myIsValid)
      {
        FillPixels(myBitmap);
        myIsValid = true;
      }

      dc.DrawImage(myBitmap, new Rect(RenderSize));
    }

    private void FillPixels(WriteableBitmap bitmap)
    {
      int width = bitmap.PixelWidth;
      int height = bitmap.PixelHeight;
      var pixels = new uint[width * height];

      // The first and the last pixel get 0 and 1, so both ends of the range are shown.
      for (int y = 0; y < height; y++)
      {
        double v = height > 1 ? (double)y / (height - 1) : 0;
        for (int x = 0; x < width; x++)
        {
          double u = width > 1 ? (double)x / (width - 1) : 0;
          pixels[y * width + x] = myFGetPixel(u, v);
        }
      }

      bitmap.WritePixels(new Int32Rect(0, 0, width, height), pixels, width * sizeof(uint), 0);
    }
  }
}
