/*
 * Wraps GDI, GDI+ and User32 calls for drawing: copying a Bitmap onto a device context, building
 * and post-processing 32-bpp bitmaps, measuring string widths, capturing a window into a bitmap,
 * and double-buffered painting to a Graphics or to a layered window. BitBlt, RenderBuffered and
 * ShowLayered share one pattern: each GDI handle they create is set up in a bracket on a lifetime
 * defined in a using block, paired with the call that releases it. Their handles flow from a
 * screen DC to a memory DC to a selected bitmap and then to a final blit. The IGraphicsContainer
 * overload of RenderBuffered forwards to the Graphics overload, and OptionTrace gates extra
 * verbose logging in the two buffered painters.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using JetBrains.Interop.WinApi.Declarations.Structures;

namespace JetBrains.UI.Interop
{
  /// <summary>
  /// Native drawing utilities.
  /// </summary>
  public static class Helpers
  {
    #region fields

    /// <summary>
    /// Only when true do RenderBuffered and ShowLayered log failures to create or select the back
    /// bitmap or to update the layered window.
    /// </summary>
    internal static readonly bool OptionTrace;

    #endregion

    #region Blitting

    /// <summary>
    /// Copies <paramref name="bitmapSource"/> to a DC handled by <paramref name="hdcDestination"/>.
    /// </summary>
    /// <param name="hdcDestination">The destination HDC.</param>
    /// <param name="bitmapSource">The <see cref="Bitmap"/> instance.</param>
    /// <param name="ptDestinationLocation">A target location on <paramref name="hdcDestination"/>.</param>
    /// <param name="hdcIntermediate">If not 0, this HDC will be used to select a bitmap into; otherwise, a memory DC will be created and used instead.</param>
    /// <param name="nOpacity">The opacity.</param>
    /// <param name="rectsSource">A set of clipping regions in <paramref name="bitmapSource"/>, or if empty, the whole bitmap is bit-blitted to <paramref name="hdcDestination"/>.</param>
    public static unsafe void BitBlt([NotNull] void* hdcDestination, [NotNull] Bitmap bitmapSource, Point ptDestinationLocation, [CanBeNull] void* hdcIntermediate, byte nOpacity, [CanBeNull] Rectangle[] rectsSource)
    {
      // A null pointer is the only invalid DC value checked; the handle is otherwise passed to GDI
      // as is.
      if (hdcDestination == null)
        throw new ArgumentNullException("hdcDestination");
      if (bitmapSource == null)
        throw new ArgumentNullException("bitmapSource");

      // A null or empty rectangle set becomes a single rectangle over the whole bitmap, so a
      // 100x50 bitmap is blitted as (0,0,100,50).
      if (rectsSource == null || rectsSource.Length == 0)
        rectsSource = new[] { new Rectangle(Point.Empty, bitmapSource.Size) };

      // Each AddBracket pairs a creating delegate with its release; the blits below read the
      // handles those delegates assign, and the release delegates are tied to this block's
      // lifetime.
      using (var cleanup = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance))
      {
        // Only a caller that passes no DC gets a memory DC compatible with the destination, and
        // only that DC is deleted on cleanup; a caller-supplied DC is left alive.
        if (hdcIntermediate == null)
          cleanup.AddBracket(
            delegate { hdcIntermediate = Gdi32Dll.CreateCompatibleDC(hdcDestination); },
            delegate { Gdi32Dll.DeleteDC(hdcIntermediate); });

          void* hBitmap = null;
        // GetHbitmap yields a new GDI bitmap that this method owns, so it is deleted in the paired
        // release.
        cleanup.AddBracket(
          delegate { hBitmap = (void*) bitmapSource.GetHbitmap(); }, // IMPL: can return HBITMAP with an alpha channel
          delegate { Gdi32Dll.DeleteObject(hBitmap); });

        void* hBitmapOld = null;
        // The previous object of the intermediate DC is kept so it can be selected back, leaving a
        // caller-supplied DC as it was given.
        cleanup.AddBracket(
          delegate { hBitmapOld = Gdi32Dll.SelectObject(hdcIntermediate, hBitmap); },
          delegate { Gdi32Dll.SelectObject(hdcIntermediate, hBitmapOld); });

        // A nonzero last error after the setup is only logged; the method still tries to blit.
        var nResult = Marshal.GetLastWin32Error();
        if (nResult != 0)
          Logger.LogMessage(LoggingLevel.VERBOSE, "Could not select a {0}x{1} bitmap into HDC: {2:X8}.", bitmapSource.Width, bitmapSource.Height, nResult);

        // Full opacity needs no blending, so a plain SRCCOPY blit is used; any lower value goes
        // through AlphaBlend with one uniform opacity for the whole bitmap.
        if (nOpacity == byte.MaxValue)
        {
          // IMPL: no need for per-pixel blending, switch to BitBlt directly
          foreach (var rectSource in rectsSource)
          {
            // Each source rectangle keeps its offset at the destination: with location (10,20) and
            // a rectangle at (5,3), the copy lands at (15,23).
            var ptDestination = ptDestinationLocation + new Size(rectSource.Location);
            if (Gdi32Dll.BitBlt(hdcDestination, ptDestination.X, ptDestination.Y, rectSource.Width, rectSource.Height, hdcIntermediate, rectSource.Left, rectSource.Top, TernaryRasterOperation.SRCCOPY) == 0)
            {
              // The parameterless Win32Exception takes the thread's last Win32 error; the failure
              // is logged silently and the loop goes on with the next rectangle.
              var exception = new Win32Exception();
              var exInvalidOperation = new InvalidOperationException("Could not blit a bitmap with BitBlt.", exception);
              Logger.LogExceptionSilently(exInvalidOperation);
            }
          }
        }
        else
          foreach (var rectSource in rectsSource)
          {
            // Same offset rule as the opaque path; source and destination sizes are equal, so
            // AlphaBlend does not stretch.
            var ptDestination = ptDestinationLocation + new Size(rectSource.Location);

            if (MsImg32Dll.AlphaBlend(
              hdcDestination, ptDestination.X, ptDestination.Y, rectSource.Width, rectSource.Height,
              hdcIntermediate, rectSource.Left, rectSource.Top, rectSource.Width, rectSource.Height,
              BLENDFUNCTION.GetUniformBlender(nOpacity)) == 0)
            {
              var exception = new Win32Exception();
              var exInvalidOperation = new InvalidOperationException("Could not blit a bitmap with AlphaBlend.", exception);
              Logger.LogExceptionSilently(exInvalidOperation);
            }
          }
      }
    }

    #endregion

    #region Window glassification

    /// <summary>
    /// Determines whether the <paramref name="hwnd">specified window</paramref> is glassifiable.
    /// </summary>
    /// <param name="hwnd">A window handle.</param>
    /// <returns>
    /// <b>true</b> if the given window can be glassified and DWM exists and is enabled,
    /// <b>false</b> otherwise.
    /// </returns>
    public static bool CanGlassify([NotNull] IntPtr hwnd)
    {
      // IntPtr.Zero stands in for a null window handle.
      if (hwnd == IntPtr.Zero)
        throw new ArgumentNullException("hwnd");

      var os = Environment.OSVersion;
      // Glass needs an NT platform of version 6.0 or later with desktop composition turned on; any
      // one failing condition gives false.
      if (os.Platform != PlatformID.Win32NT || os.Version < new Version(6, 0) || !Win32Declarations.DwmIsCompositionEnabled())
        return false;

      return true;
    }

    #endregion

    #region Bitmap helpers

    /// <summary>
    /// Creates a bitmap based on a two dimentional array of bitmap pixels.
    /// </summary>
    /// <param name="pixels">
    /// A two dimentional array of pixels where first dimention is its height and the second one is its width.
    /// </param>
    /// <returns>The new bitmap.</returns>
    [NotNull]
    public static unsafe Bitmap CreateBitmap([NotNull] int[,] pixels)
    {
      if (pixels == null)
        throw new ArgumentNullException("pixels");

      // The clone is what gets pinned, so the caller's array is not the memory the bitmap wraps.
      pixels = (int[,]) pixels.Clone();
      // The array is row-major as [height, width], so a width of 10 gives a stride of 40 bytes;
      // the inner Bitmap only wraps the pinned memory, and the outer one copies it into memory of
      // its own so the result outlives the fixed block. An array with a zero dimension makes the
      // element access throw before any bitmap is built.
      fixed (int* ppixels = &pixels[0, 0])
        return new Bitmap(new Bitmap(pixels.GetLength(1), pixels.GetLength(0), 4 * pixels.GetLength(1), PixelFormat.Format32bppArgb, new IntPtr(ppixels)));
    }

    /// <summary>
    /// Flattens pixels as zeros or max possible values depending on alpha channel value for each pixel.
    /// </summary>
    /// <remarks>
    /// Useful when zeroing alpha values in 32-bpp bitmaps because previously zeroed alpha values
    /// lead to undefined rendering for such bitmaps.
    /// </remarks>
    /// <exception cref="ArgumentNullException"><paramref name="bmpAltiAliased"/> cannot be <b>null</b>.</exception>
    /// <param name="bmpAltiAliased">An altialised bitmap (alpha channel contains fractional values).</param>
    /// <param name="threshold">A threshold beyond which an alpha value is treated as max possible.</param>
    [NotNull]
    public static unsafe Bitmap FlattenAlpha([NotNull] Image bmpAltiAliased, byte threshold)
    {
      if (bmpAltiAliased == null)
        throw new ArgumentNullException("bmpAltiAliased");

      // Work is done on a new copy, so the input image is never changed.
      var bmpFlat = new Bitmap(bmpAltiAliased);
      var dataFlat = bmpFlat.LockBits(new Rectangle(Point.Empty, bmpFlat.Size), ImageLockMode.ReadWrite, PixelFormat.Format32bppArgb);
      try
      {
        int nPixels = dataFlat.Width * dataFlat.Height;
        var pbPixels = (uint*)dataFlat.Scan0;
        // The threshold is moved into the alpha byte, and whole 32-bit pixels are compared against
        // it.
        var nThreshold = (uint) threshold << 24;
        // A pixel above the threshold gets alpha 0xFF; any other pixel gets alpha 0 with its color
        // bits kept. With threshold 128, 0x80000000 becomes 0x00000000, but 0x80000001 is larger
        // and becomes 0xFF000001.
        for (int i = 0; i < nPixels; ++i, ++pbPixels)
          *pbPixels = *pbPixels > nThreshold ? 0xFF000000 | *pbPixels : 0x00FFFFFF & *pbPixels;
      }
      finally
      {
        // Unlocking in finally writes the pixels back even when the loop throws.
        bmpFlat.UnlockBits(dataFlat);
      }

      return bmpFlat;
    }

    #endregion

    public static unsafe WindowExStyles GetWindowExStyle([NotNull] this IntPtr hwnd)
    {
      // The extended style comes back as a pointer-sized value and is narrowed through ulong into
      // the enum.
      return (WindowExStyles) (ulong) User32Dll.GetWindowLongPtrW(hwnd.Instance(), GetWindowLongOffsets.GWL_EXSTYLE);
    }

    public static unsafe WindowStyles GetWindowStyle([NotNull] IntPtr hwnd)
    {
      // Same read as GetWindowExStyle but at the GWL_STYLE offset.
      return (WindowStyles) (ulong) User32Dll.GetWindowLongPtrW(hwnd.Instance(), GetWindowLongOffsets.GWL_STYLE);
    }

    /// <summary>
    /// Measures a string width accurately.
    /// </summary>
    /// <remarks>
    /// In contrast to what MS Word does, MeasureString adds some extra size when returning the width of a string.
    /// To compensate it, we draw a pipe character in the end of the string,
    /// shrink the bitmap (bitmapBounds) until hit the first black pixel, which is the pipe.
    /// </remarks>
    /// <param name="graphics">The graphics object.</param>
    /// <param name="text">The string for width calculation.</param>
    /// <param name="font">The string font.</param>
    /// <returns>The string a least possible width in pixels.</returns>
    public static int MeasureDisplayStringWidth([NotNull] Graphics graphics, [NotNull] string text, [NotNull] Font font)
    {
      if (graphics == null)
        throw new ArgumentNullException("graphics");
      if (text == null)
        throw new ArgumentNullException("text");
      if (font == null)
        throw new ArgumentNullException("font");

      // The probe bitmap is 32 pixels wide and one row tall; only the last 32 columns of the drawn
      // text are examined.
      const int depth = 32;

      int nWidth;
      using (var bitmapBounds = new Bitmap(depth, 1, graphics))
      {
        var sizef = graphics.MeasureString(text, font);
        using (var bitmapGdi = Graphics.FromImage(bitmapBounds))
        {
          nWidth = (int) sizef.Width;
          bitmapGdi.Clear(Color.White);
          // The text plus a pipe is drawn so its measured width ends at the right edge, moved up
          // by half the font height so row 0 passes through the glyphs.
          bitmapGdi.DrawString(text + "|", font, Brushes.Black, depth - nWidth, -font.Height / 2);

          // Scanning from the right, nWidth drops by one per column up to and including the first
          // non-white one. With MeasureString at 50.7, nWidth starts at 50; a pipe at column 28
          // stops the scan after columns 31, 30, 29 and 28, giving 46. With no dark pixel, 32 is
          // taken off.
          for (var i = depth - 1; i >= 0; --i)
          {
            nWidth--;
            if (bitmapBounds.GetPixel(i, 0).R != 255)
              break;
          }
        }
      }
      return nWidth;
    }

    public static int MeasureDisplayStringWidthEffective([NotNull] Graphics graphics, [NotNull] string text, [NotNull] Font font)
    {
      if (graphics == null)
        throw new ArgumentNullException("graphics");
      if (text == null)
        throw new ArgumentNullException("text");
      if (font == null)
        throw new ArgumentNullException("font");

      var sf = new StringFormat();
      var rect = new RectangleF(0.0f, 0.0f, 1000.0f, 1000.0f);
      // One character range spans the whole text, so the single region returned bounds all of it
      // within a 1000x1000 layout box.
      var chars = new[] { new CharacterRange(0, text.Length) };
      sf.SetMeasurableCharacterRanges(chars);
      var rgn = graphics.MeasureCharacterRanges(text, font, rect, sf);
      rect = rgn[0].GetBounds(graphics);
      // The right edge is rounded up by adding one and truncating, so 45.3 gives 46.
      return (int) (rect.Right + 1.0f);
    }

    public static unsafe Bitmap PaintWindowToBitmap([NotNull] IWin32Window window)
    {
      if (window == null)
        throw new ArgumentNullException("window");

      // The window rectangle includes the non-client area, matching the PRF_NONCLIENT request
      // below.
      var size = Win32Declarations.GetWindowRect(window.Handle).Size;
      var bitmap = new Bitmap(size.Width, size.Height, PixelFormat.Format24bppRgb);
      using (var graphics = Graphics.FromImage(bitmap).SetHighQuality())
      {
        IntPtr hdc = IntPtr.Zero;
        try
        {
          hdc = graphics.GetHdc();
          // WM_PRINT asks the window to paint itself, its children, its frame and its background
          // into the bitmap's DC.
          User32Dll.SendMessageW(window.Handle.Instance(), WindowsMessages.WM_PRINT, hdc, new IntPtr((int) (WindowsMessageFlags.PRF_CHILDREN | WindowsMessageFlags.PRF_CLIENT | WindowsMessageFlags.PRF_NONCLIENT | WindowsMessageFlags.PRF_ERASEBKGND)));
        }
        finally
        {
          // The DC must be released before the Graphics is used again, which is why Flush comes
          // after this block.
          if (hdc != IntPtr.Zero)
            graphics.ReleaseHdc(hdc);
        }

        graphics.Flush();
      }

      return bitmap;
    }

    /// <summary>
    /// Forwards to the Graphics overload with the container's Graphics.
    /// </summary>
    public static unsafe void RenderBuffered([NotNull] this IGraphicsContainer gc, Rectangle bounds, [NotNull] Action<Graphics> paint, bool bSupportAlphaChannel)
    {
      RenderBuffered(gc.Graphics, bounds, paint, bSupportAlphaChannel);
    }

    public static unsafe void RenderBuffered([NotNull] this Graphics g, Rectangle bounds,
                                  [NotNull] Action<Graphics> FPaint, bool bSupportAlphaChannel = false)
    {
      if (g == null)
        throw new ArgumentNullException("g");
      if (FPaint == null)
        throw new ArgumentNullException("FPaint");

      // In a terminal server session the paint delegate draws straight onto the target with no
      // back buffer.
      if (SystemInformation.TerminalServerSession)
      {
        FPaint(g);
        return;
      }

      using (var cleanup = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance))
      {
        int nResult;

        var bmpinfo = new BITMAPINFO();
        bmpinfo.bmiColors = null;
        bmpinfo.bmiHeader.biSize = (uint) Marshal.SizeOf(bmpinfo.bmiHeader);
        bmpinfo.bmiHeader.biWidth = bounds.Width;
        // A negative height makes the DIB top-down, so row 0 is the top of the bounds.
        bmpinfo.bmiHeader.biHeight = -bounds.Height;
        bmpinfo.bmiHeader.biPlanes = 1;
        // 32 bits per pixel with no compression gives the BGRA layout that per-pixel AlphaBlend
        // reads.
        bmpinfo.bmiHeader.biBitCount = 32;
        bmpinfo.bmiHeader.biCompression = 0;

        void* hdcScreen = null;
        cleanup.AddBracket(
          delegate { hdcScreen = Gdi32Dll.CreateDCW("DISPLAY", null, null, null); },
          delegate { Gdi32Dll.DeleteDC(hdcScreen); });

        void* hdcBack = null;
        cleanup.AddBracket(
          delegate { hdcBack = Gdi32Dll.CreateCompatibleDC(hdcScreen); },
          delegate { Gdi32Dll.DeleteDC(hdcBack); });

        void* hbmpBack = null;
        void* pBitsBack = null;
        void** ppBitsBack = &pBitsBack;
        BITMAPINFO* pbmpinfo = &bmpinfo;
        cleanup.AddBracket(
          delegate { hbmpBack = Gdi32Dll.CreateDIBSection(hdcBack, pbmpinfo, 0, ppBitsBack, null, 0); },
          delegate { Gdi32Dll.DeleteObject(hbmpBack); });
        // Logging happens only with OptionTrace; a null DIB handle does not stop the method.
        if (OptionTrace && hbmpBack == null)
          Logger.LogMessage(LoggingLevel.VERBOSE, "Could not create the back bmp: {0:X8}.", Marshal.GetLastWin32Error());

        void* hbmpBackOld = null;
        cleanup.AddBracket(
          delegate { hbmpBackOld = Gdi32Dll.SelectObject(hdcBack, hbmpBack); },
          delegate { Gdi32Dll.SelectObject(hdcBack, hbmpBackOld); });

        if (OptionTrace)
        {
          nResult = Marshal.GetLastWin32Error();
          if (nResult != 0)
            Logger.LogMessage(LoggingLevel.VERBOSE, "Could not select the back bmp: {0:X8}.", nResult);
        }

        // Without a memory DC, nothing is painted into the buffer, though the final blit is still
        // attempted.
        if (hdcBack != null)
        {
          using (var graphicsBack = Graphics.FromHdc(new IntPtr(hdcBack)).SetHighQuality())
          {
            // The translation maps the top-left of bounds to the buffer origin: with bounds at
            // (40,10), a point at (45,12) lands at (5,2).
            graphicsBack.TranslateTransform(-bounds.X, -bounds.Y);
            FPaint(graphicsBack);
            // Flushing pushes pending GDI+ output into the DIB before GDI reads it for the blit.
            graphicsBack.Flush();
          }
        }

        void* hdcPaint = null;
        // The target Graphics is locked while its HDC is held; the paired release unlocks it when
        // the lifetime ends.
        cleanup.AddBracket(
          delegate { hdcPaint = (void*) g.GetHdc(); },
          delegate { g.ReleaseHdc(new IntPtr(hdcPaint)); });

        // With alpha support, the buffer is composited by its own per-pixel alpha; otherwise its
        // pixels replace the target area as they are.
        if (bSupportAlphaChannel)
          MsImg32Dll.AlphaBlend(
            hdcPaint, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            hdcBack, 0, 0, bounds.Width, bounds.Height, BLENDFUNCTION.GetPerPixelBlender());
        else
          Gdi32Dll.BitBlt(
            hdcPaint, bounds.Left, bounds.Top, bounds.Width, bounds.Height,
            hdcBack, 0, 0, TernaryRasterOperation.SRCCOPY);
      }
    }

    public static unsafe void ShowLayered([NotNull] IntPtr hwnd, Rectangle area, [NotNull] Action<Graphics> funcRender)
    {
      if (funcRender == null)
        throw new ArgumentNullException("funcRender");

      // The layered style is set before anything else, because UpdateLayeredWindow only works on a
      // layered window.
      User32Dll.Helpers.SetWindowExStyle(
        hwnd.Instance(), WindowExStyles.WS_EX_LAYERED, true);

      using (var cleanup = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance))
      {
        try
        {
          // A null rectangle validates the whole client area, removing any paint request still
          // pending for it.
          User32Dll.ValidateRect(hwnd.Instance(), null);

          int nResult;

          var bmpinfo = new BITMAPINFO();
          bmpinfo.bmiColors = null;
          bmpinfo.bmiHeader.biSize = (uint) Marshal.SizeOf(bmpinfo.bmiHeader);
          bmpinfo.bmiHeader.biWidth = area.Width;
          // A negative height gives a top-down DIB the size of the area.
          bmpinfo.bmiHeader.biHeight = -area.Height;
          bmpinfo.bmiHeader.biPlanes = 1;
          bmpinfo.bmiHeader.biBitCount = 32;
          bmpinfo.bmiHeader.biCompression = 0;

          void* hdcScreen = null;
          cleanup.AddBracket(
            delegate { hdcScreen = Gdi32Dll.CreateDCW("DISPLAY", null, null, null); },
            delegate { Gdi32Dll.DeleteDC(hdcScreen); });

          void* hdcBack = null;
          cleanup.AddBracket(
            delegate { hdcBack = Gdi32Dll.CreateCompatibleDC(hdcScreen); },
            delegate { Gdi32Dll.DeleteDC(hdcBack); });

          void* hbmpBack = null;
          void* pBitsBack = null;
          void** ppBitsBack = &pBitsBack;
          BITMAPINFO* pbmpinfo = &bmpinfo;
          cleanup.AddBracket(
            delegate { hbmpBack = Gdi32Dll.CreateDIBSection(hdcBack, pbmpinfo, 0, ppBitsBack, null, 0); },
            delegate { Gdi32Dll.DeleteObject(hbmpBack); });
          if (OptionTrace && hbmpBack == null)
            Logger.LogMessage(LoggingLevel.VERBOSE, "Could not create the back bmp: {0:X8}.", Marshal.GetLastWin32Error());

          void* hbmpBackOld = null;
          cleanup.AddBracket(
            delegate { hbmpBackOld = Gdi32Dll.SelectObject(hdcBack, hbmpBack); },
            delegate { Gdi32Dll.SelectObject(hdcBack, hbmpBackOld); });

          if (OptionTrace)
          {
            nResult = Marshal.GetLastWin32Error();
            if (nResult != 0)
              Logger.LogMessage(LoggingLevel.VERBOSE, "Could not select the back bmp: {0:X8}.", nResult);
          }

          if (hdcBack != null)
          {
            IntPtr hdcBackPtr = new IntPtr(hdcBack);
            // The render delegate draws at the buffer origin with no translation, so its output
            // should start at (0,0).
            using (var graphicsBack = Graphics.FromHdc(hdcBackPtr).SetHighQuality())
              funcRender(graphicsBack);
          }

          POINT ptSrc = area.Location;
          POINT ptDst = new POINT(0, 0);
          SIZE sizeSrc = area.Size;
          BLENDFUNCTION blend = BLENDFUNCTION.GetPerPixelBlender();
          // area.Location goes in the position slot, moving the window to that screen point. The
          // area's size becomes the window size. The copy comes from hdcBack at (0,0), using each
          // pixel's alpha.
          nResult = User32Dll.UpdateLayeredWindow(hwnd.Instance(), null, &ptSrc, &sizeSrc, hdcBack, &ptDst, 0, &blend, UpdateLayeredWindowFlags.ULW_ALPHA);
          if (OptionTrace && nResult == 0)
            Logger.LogMessage(LoggingLevel.VERBOSE, "Could not update the layered window: {0:X8}.", Marshal.GetLastWin32Error());
        }
        catch (OutOfMemoryException ex)
        {
          // An OutOfMemoryException from the setup or rendering goes to Logger.DropException
          // instead of propagating, and the brackets still release their handles.
          Logger.DropException(ex); // It was a low-chance operation anyway.
        }
      }
    }
  }
}
