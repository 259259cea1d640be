/*
 * Turns a themed icon into a 16×16 BMP file for a Visual Studio bitmap resource.
 * WriteIconBitmapFile rasterizes the icon and normalizes it to a 32-bit BGRA layout. For
 * window-frame bitmaps it passes the image through ConvertAlphaToChromaKey, which replaces
 * see-through pixels with a key colour and drops the alpha channel. The result is then encoded as
 * BMP.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JetBrains.Annotations;
using JetBrains.UI.Avalon;
using JetBrains.UI.Icons;
using JetBrains.Util;
using JetBrains.Util.Interop;

namespace JetBrains.VsIntegration.Install.VsPackageAssembly
{
  public static class VsResourceHelper
  {
    private static readonly uint ChromaKeyColor = 0xffff00ff;
    private static readonly uint ChromaKeyOpacityThreshold = 0xc0;

    public static void WriteIconBitmapFile(
      IconId iconid, FileSystemPath path, Version vsVersion, IThemedIconManager iconman, VsBitmapResourceKind reskind)
    {
      // The image is always rasterized at 96 dpi into a 16×16 box, whatever size the icon source
      // has.
      var raster = iconman.Icons[iconid].CurrentImageSource.Rasterize(DpiResolution.DeviceIndependent96Dpi, new Size(16, 16));
      
      // Both Bgra32 and Pbgra32 store four bytes per pixel, so either layout can be read as one
      // uint per pixel by the chroma-key pass. Any other format is converted first.
      if (raster.Format != PixelFormats.Pbgra32 && raster.Format != PixelFormats.Bgra32)
        raster = new FormatConvertedBitmap(raster, PixelFormats.Pbgra32, null, 0).Freezed();

      // An unknown resource kind throws before anything is written, so no partial file is left for
      // it.
      switch (reskind)
      {
        case VsBitmapResourceKind.CommandImage:
          // do as-is given
          break;
        case VsBitmapResourceKind.WindowFrameBitmap:
          raster = ConvertAlphaToChromaKey(raster);
          break;
        default:
          throw new ArgumentOutOfRangeException("reskind");
      }

      // write to disk
      path.WriteStream(stream =>
        new BmpBitmapEncoder { Frames = { BitmapFrame.Create(raster) } }.Save(stream));
    }

    [JetBrains.Annotations.NotNull]
    private static BitmapSource ConvertAlphaToChromaKey([JetBrains.Annotations.NotNull] BitmapSource raster)
    {
      if (raster == null) throw new ArgumentNullException("raster");

      // The buffer holds one uint per pixel with no row padding, so the stride is exactly width×4
      // bytes. For a 16×16 image that is 64 bytes per row and 256 entries.
      var pixels = new uint[raster.PixelWidth*raster.PixelHeight];
      var stride = raster.PixelWidth*4;

      raster.CopyPixels(pixels, stride, 0);
      for (var x = 0; x < pixels.Length; x++)
      {
        // In a BGRA pixel read as a little-endian uint, alpha is the top byte.
        var alpha = pixels[x] >> 24;
        // Example: alpha 0x80 is below 0xC0, so that pixel becomes the key colour. Alpha 0xE0
        // keeps its colour bytes and gets its alpha forced to 0xFF. No partial transparency
        // survives this loop.
        if (alpha < ChromaKeyOpacityThreshold)
        {
          // set to magenta
          pixels[x] = ChromaKeyColor;
        }
        else
        {
          // set to 100%
          pixels[x] |= 0xFF000000;
        }
      }

      // The modified pixels are rebuilt as a Bgra32 image with the source's size and dpi, using
      // the same stride.
      raster = BitmapSource.Create(
        raster.PixelWidth, raster.PixelHeight, raster.DpiX, raster.DpiY,
        PixelFormats.Bgra32, null, pixels, stride);

      // remove alpha channel as VS is unable to process it
      raster = new FormatConvertedBitmap(raster, PixelFormats.Bgr24, new BitmapPalette(raster, 256), 0).Freezed();

      return raster;
    }
  }
}
