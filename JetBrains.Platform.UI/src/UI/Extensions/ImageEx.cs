/*
 * Draws a GDI+ image through a color matrix into a new 32-bit ARGB bitmap to make a grayscale
 * copy. The bitmap is registered for disposal with the given lifetime, so callers should not
 * dispose it or use it after the lifetime ends.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Extensions
{
  public static class ImageEx
  {
    [NotNull]
    public static Bitmap ToGrayscale([NotNull] this Image thіs, [NotNull] Lifetime lifetime)
    {
      if (thіs == null)
        throw new ArgumentNullException("thіs");
      if (lifetime == null)
        throw new ArgumentNullException("lifetime");

      var bmp = new Bitmap(thіs.Width, thіs.Height, PixelFormat.Format32bppArgb);
      lifetime.AddDispose(bmp);

      using (var gfx = Graphics.FromImage(bmp))
      {
        var attributes = new ImageAttributes();
        // Each output red, green and blue becomes 0.3 R + 0.59 G + 0.11 B of the source while
        // alpha passes through, so pure red (255, 0, 0) becomes about (77, 77, 77).
        attributes.SetColorMatrix(
          new ColorMatrix {
            Matrix00 = 0.3f, Matrix01 = 0.3f, Matrix02 = 0.3f, Matrix03 = 0, Matrix04 = 0, 
            Matrix10 = 0.59f, Matrix11 = 0.59f, Matrix12 = 0.59f, Matrix13 = 0, Matrix14 = 0, 
            Matrix20 = 0.11f, Matrix21 = 0.11f, Matrix22 = 0.11f, Matrix23 = 0, Matrix24 = 0, 
            Matrix30 = 0, Matrix31 = 0, Matrix32 = 0, Matrix33 = 1, Matrix34 = 0, 
            Matrix40 = 0, Matrix41 = 0, Matrix42 = 0, Matrix43 = 0, Matrix44 = 1
          });

        gfx.DrawImage(thіs, new Rectangle(new Point(0, 0), thіs.Size), 0, 0, thіs.Width, thіs.Height, GraphicsUnit.Pixel, attributes);
      }

      return bmp;
    }
  }
}
