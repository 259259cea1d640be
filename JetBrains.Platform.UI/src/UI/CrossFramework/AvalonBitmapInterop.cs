/*
 * Renders GDI+ drawing callbacks into frozen WPF BitmapSource images, and converts icons the same
 * way. Each render method validates the size, sets up a 32-bit pixel buffer of width × height × 4
 * bytes, lets the caller's Action<Graphics> draw into it, then hands the bytes to
 * BitmapSource.Create and freezes the result. The variants differ in where the pixels live: a GDI
 * DIB section, a device-dependent bitmap read back with GetDIBits, or a GDI+ Bitmap wrapping a
 * pinned managed array. The public entry point takes the DIB section route, and the GDI variants
 * tie each handle to a lifetime that releases it when the using block ends.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Util;
using Size = System.Windows.Size;

#pragma warning disable 618
namespace JetBrains.UI.CrossFramework
{
    public static class AvalonBitmapInterop
    {
        /// <summary>
        /// Forwards to the DIB section variant, which clamps each dimension to at least one pixel
        /// and throws Win32Exception when a GDI handle cannot be obtained.
        /// </summary>
        [NotNull]
        public static BitmapSource RenderGdipIntoAvalonImage
            (Size size, AlphaChannel alpha, [NotNull] Action<Graphics> FRender)
        {
            return RenderGdipIntoAvalonImage_GdiBitmap_DIBSection(size, alpha, FRender);
        }

        /// <summary>
        /// Renders through a device-dependent bitmap created from a zeroed managed buffer, then
        /// copies its bits back into that same buffer with GetDIBits and produces a Bgr32 image.
        /// GDI failures in this variant are logged rather than thrown.
        /// </summary>
        [NotNull]
        public static unsafe BitmapSource RenderGdipIntoAvalonImage_GdiBitmap_DIBitmap
            (Size size, AlphaChannel alpha, [NotNull] Action<Graphics> FRender)
        {
            #region Initial input check.
            if (FRender == null)
                throw new ArgumentNullException("FRender");
            // IsEmpty only matches Size.Empty; the casts below truncate, so 10.7 × 5.2 becomes a
            // 10 × 5 bitmap.
            if (size.IsEmpty || size.Width < 0.0 || size.Height < 0.0)
                throw new ArgumentOutOfRangeException("size", size, "Invalid size.");
            #endregion
            int cx = (int)size.Width, cy = (int)size.Height;
            // Each AddBracket runs its first action immediately and its second when the lifetime
            // is terminated by the using block, so DCs and bitmaps are released even if FRender
            // throws.
            using (var ltdef = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance))
            {
                var lt = ltdef;

                #region Create BitmapInfo
                var bminfo = new JetBrains.Interop.WinApi.Declarations.Structures.BITMAPINFO();
                bminfo.bmiColors = null;
                bminfo.bmiHeader.biSize = (uint)Marshal.SizeOf(bminfo.bmiHeader);
                bminfo.bmiHeader.biWidth = +cx;
                // A negative height makes the DIB top-down, so row 0 is the top row, the order
                // BitmapSource.Create expects.
                bminfo.bmiHeader.biHeight = -cy;
                bminfo.bmiHeader.biPlanes = 1;
                // 32 bits per pixel with compression 0 (BI_RGB) gives a stride of exactly cx * 4
                // bytes with no row padding.
                bminfo.bmiHeader.biBitCount = 32;
                bminfo.bmiHeader.biCompression = 0;
                #endregion

                #region Create DC and back bitmap _AND_ select it within the DC
                void* hdcScreen = null;
                // The display DC gives the memory DC below a screen-compatible format.
                lt.AddBracket(() => { hdcScreen = Gdi32Dll.CreateDCW("DISPLAY", null, null, null); }, () => { Gdi32Dll.DeleteDC(hdcScreen); });
                void* hdcBack = null;
                lt.AddBracket(() => { hdcBack = Gdi32Dll.CreateCompatibleDC(hdcScreen); }, () => { Gdi32Dll.DeleteDC(hdcBack); });
                #region Take pointer to buffer
                // Four bytes per pixel, so a 10 × 5 image needs 200 bytes; the fixed block pins
                // the array so native calls can use its address.
                byte[] pixels = new byte[(cx * cy * 4)];
                fixed (byte* pBits = &pixels[0])
                #endregion
                {
                    // CreateDIBitmap copies the initial bits from pBits. After drawing, the device
                    // bitmap is read back into pixels.
                    void* hbmpBack = Gdi32Dll.CreateDIBitmap(hdcBack, &bminfo.bmiHeader, WinDef.CBM_INIT, pBits, &bminfo, 0);
                    lt.AddAction(() => Gdi32Dll.DeleteObject(hbmpBack));
                    const bool NeedsToCheckGetLastError = true;
                    if (NeedsToCheckGetLastError && hbmpBack == null)
                        Logger.LogMessage(LoggingLevel.NORMAL, "Could not create the back bmp: {0:X8}.", Marshal.GetLastWin32Error());
                    void* hbmpBackOld = null;
                    // SelectObject returns the previously selected object, which the closing
                    // action puts back before the DC is deleted.
                    lt.AddBracket(() => { hbmpBackOld = Gdi32Dll.SelectObject(hdcBack, hbmpBack); }, () => Gdi32Dll.SelectObject(hdcBack, hbmpBackOld));
                    if (NeedsToCheckGetLastError)
                    {
                        int err = Marshal.GetLastWin32Error();
                        if (err != 0)
                            Logger.LogMessage(LoggingLevel.NORMAL, "Could not select the back bmp: {0}.", new Win32Exception(err));
                    }
                    #endregion
                    if (hdcBack != null)
                    {
                        #region [using] => g => FRender(g)
                        using (var g = Graphics.FromHdc((IntPtr)hdcBack).SetHighQuality())
                        {
                            FRender(g);
                            g.Flush(FlushIntention.Flush);
                        }
                        // GdiFlush forces batched GDI calls to complete, so the bitmap holds
                        // everything FRender drew before its bits are read.
                        Gdi32Dll.GdiFlush();
                        #endregion
                    }

                    // The bitmap must not be selected into a DC while its bits are read.
                    Gdi32Dll.SelectObject(hdcBack, hbmpBackOld);
                    // Usage 0 is DIB_RGB_COLORS; with the negative height in bminfo, GetDIBits
                    // writes cy top-down rows of cx * 4 bytes into pixels.
                    GetDIBits((IntPtr)hdcBack, (IntPtr)hbmpBack, 0, (uint)cy, (IntPtr)pBits, (IntPtr)(&bminfo), 0);

                    #region Sniff data from memory into a writable bitmap
                    // BitmapSource.Create copies from pBits, so the image stays valid after the
                    // pin is released and the lifetime deletes the GDI objects.
                    var result = BitmapSource.Create(
                        cx, cy, 96, 96, PixelFormats.Bgr32, null, (IntPtr)pBits, pixels.Length, cx * 4);
                    result.Freeze();
                    #endregion
                    return result;
                }
            }
        }

        /// <summary>
        /// Renders GDI+ <see cref="Graphics"/> via GDI+ <see cref="Bitmap"/> into a <see cref="BitmapSource"/>.
        /// </summary>
        [NotNull]
        public static unsafe BitmapSource RenderGdipIntoAvalonImage_GdipBitmap
            (Size size, AlphaChannel alpha, [NotNull] Action<Graphics> FRender)
        {
            #region Initial input check.
            if (FRender == null)
                throw new ArgumentNullException("FRender");
            if (size.IsEmpty || size.Width < 0.0 || size.Height < 0.0)
                throw new ArgumentOutOfRangeException("size", size, "Invalid size.");
            #endregion
            int cx = (int)size.Width, cy = (int)size.Height;

            // Each pair describes the same memory layout: GDI+ 32bppPArgb and WPF Pbgra32 both
            // hold premultiplied blue, green, red, alpha bytes, while 32bppRgb and Bgr32 ignore
            // the fourth byte.
            System.Drawing.Imaging.PixelFormat format = alpha == AlphaChannel.Yes ? System.Drawing.Imaging.PixelFormat.Format32bppPArgb : System.Drawing.Imaging.PixelFormat.Format32bppRgb;
            PixelFormat formatAvalon = alpha == AlphaChannel.Yes ? PixelFormats.Pbgra32 : PixelFormats.Bgr32;

            byte[] pixels = new byte[cx * cy * 4];
            fixed (byte* pBits = &pixels[0])
            {
                // Rendering exceptions are logged and swallowed; the image is still built from
                // whatever reached the buffer, which starts as all zeros.
                try {
                    // The Bitmap writes straight into the pinned pixels array through its scan0
                    // pointer with stride cx * 4, so no copy is needed after drawing.
                    using (var b = new Bitmap(cx, cy, cx * sizeof(int), format, (IntPtr)pBits))
                    using (var g = Graphics.FromImage(b).SetHighQuality())
                        FRender(g);
                }
                catch (Exception ex) { Logger.LogException(ex); }

                var result = BitmapSource.Create(cx, cy, 96, 96, formatAvalon, null, (IntPtr)pBits, pixels.Length, cx * sizeof(int));
                result.Freeze();
                return result;
            }
        }

        /// <summary>
        /// Makes a 32 × 32 DIB section, converts it to a WriteableBitmap, round-trips its pixels
        /// through a managed array and wraps the result in an ImageBrush. The finally block
        /// releases the section and the DC whether or not a step throws.
        /// </summary>
        private static unsafe ImageBrush CreateGlyphBrushForMarkerType()
        {
            #region Create an empty bitmap
            void* hdcBack = null, hbmpBack = null;
            try
            {
                hdcBack = Gdi32Dll.CreateCompatibleDC(null);
                // A positive height makes this DIB bottom-up; biSize is filled after the
                // initializer from the struct's marshalled size.
                var bminfo = new JetBrains.Interop.WinApi.Declarations.Structures.BITMAPINFOHEADER
                {
                    biWidth = 32,
                    biHeight = 32,
                    biPlanes = 1,
                    biBitCount = 32,
                    biCompression = 0,
                    biSizeImage = 0,
                    biXPelsPerMeter = 0,
                    biYPelsPerMeter = 0,
                    biClrUsed = 0,
                    biClrImportant = 0,
                };
                bminfo.biSize = (uint)Marshal.SizeOf(bminfo);
                var bmpinfo = new JetBrains.Interop.WinApi.Declarations.Structures.BITMAPINFO { bmiHeader = bminfo };
                void* pvBits;
                hbmpBack = Gdi32Dll.CreateDIBSection(null, &bmpinfo, 0, &pvBits, null, 0);
                // Selecting the section and immediately restoring the previous object leaves the
                // DC as it was.
                void* hbmpOld = Gdi32Dll.SelectObject(hdcBack, hbmpBack);
                Gdi32Dll.SelectObject(hdcBack, hbmpOld);
                #endregion
                var wb = new WriteableBitmap(Imaging.CreateBitmapSourceFromHBitmap((IntPtr)hbmpBack, IntPtr.Zero, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions()));
                var pixels = new byte[4 * 32 * 32]; var stride = sizeof(int) * 32;
                wb.CopyPixels(pixels, stride, 0);
                wb.WritePixels(new Int32Rect(0, 0, 32, 32), pixels, stride, 0);
                return new ImageBrush(wb);
            }
            finally
            {
                Gdi32Dll.DeleteObject(hbmpBack);
                Gdi32Dll.DeleteDC(hdcBack);
            }
        }

        #region Interop bitmap magic.

        /// <summary>
        /// Renders GDI+ graphics onto a DIB section and creates a BitmapSource out of it.
        /// </summary>
        [NotNull]
        static unsafe BitmapSource RenderGdipIntoAvalonImage_GdiBitmap_DIBSection
            (Size size, AlphaChannel alpha, [NotNull] Action<Graphics> FRender)
        {
            #region Initial input check.
            if (FRender == null)
                throw new ArgumentNullException("FRender");
            if (size.IsEmpty || size.Width < 0.0 || size.Height < 0.0)
                throw new ArgumentOutOfRangeException("size", size, "Invalid size.");
            #endregion
            // Math.Max keeps each dimension at least one pixel: 0.4 × 3.9 becomes 1 × 3, so the
            // DIB section is never zero-sized.
            int cx = Math.Max(1, (int)size.Width), cy = Math.Max(1, (int)size.Height);
            using (var ltdef = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance))
            {
                var lt = ltdef;
                #region Create BitmapInfo
                var bminfo = new JetBrains.Interop.WinApi.Declarations.Structures.BITMAPINFO();
                bminfo.bmiColors = null;
                bminfo.bmiHeader.biSize = (uint)Marshal.SizeOf(bminfo.bmiHeader);
                bminfo.bmiHeader.biWidth = +cx;
                bminfo.bmiHeader.biHeight = -cy;
                bminfo.bmiHeader.biPlanes = 1;
                bminfo.bmiHeader.biBitCount = 32;
                bminfo.bmiHeader.biCompression = 0;
                #endregion

                #region Create DC and back bitmap
                void* hdcScreen = null;
                lt.AddBracket(() => { hdcScreen = Gdi32Dll.CreateDCW("DISPLAY", null, null, null); }, () => { Gdi32Dll.DeleteDC(hdcScreen); });
                // When a handle cannot be obtained, this throws; cleanup for brackets registered
                // earlier still runs when the using block terminates the lifetime.
                if (hdcScreen == null)
                    throw new Win32Exception("Getting DISPLAY DC FAIL.");
                void* hdcBack = null;
                lt.AddBracket(() => { hdcBack = Gdi32Dll.CreateCompatibleDC(hdcScreen); }, () => { Gdi32Dll.DeleteDC(hdcBack); });
                if (hdcBack == null)
                    throw new Win32Exception("Getting screen-compatible DC FAIL.");
                void* hbmpBack = null; void* pBitsBack = null;
                // CreateDIBSection allocates the pixel memory itself and stores its address in
                // pBitsBack. The addresses are taken outside the lambda because C# forbids taking
                // the address of a captured local inside an anonymous function.
                void** ppBitsBack = &pBitsBack;
                JetBrains.Interop.WinApi.Declarations.Structures.BITMAPINFO* pbmpinfo = &bminfo;
                lt.AddBracket(() => { hbmpBack = Gdi32Dll.CreateDIBSection(hdcBack, pbmpinfo, 0, ppBitsBack, null, 0); }, () => { Gdi32Dll.DeleteObject(hbmpBack); });
                if (hbmpBack == null)
                    throw new Win32Exception("The back bitmap DIB Section could not be created.");
                void* hbmpBackOld = null;
                lt.AddBracket(
                    () => { hbmpBackOld = Gdi32Dll.SelectObject(hdcBack, hbmpBack); },
                    () => Gdi32Dll.SelectObject(hdcBack, hbmpBackOld));
                // The previous object is needed to restore the DC before it is deleted, and
                // SelectObject returns null on failure.
                if (hbmpBackOld == null)
                    throw new Win32Exception("The back bitmap could not be selected in to the DC.");
                #endregion

                if (hdcBack != null)
                {
                    #region [using] => g => FRender(g)
                    using (var g = Graphics.FromHdc((IntPtr)hdcBack).SetHighQuality())
                    {
                        FRender(g);
                        g.Flush(FlushIntention.Flush);
                    }
                    // pBitsBack is read directly next, so any queued GDI drawing has to be
                    // completed first.
                    Gdi32Dll.GdiFlush();
                    #endregion
                }

                #region Sniff data from memory into a writable bitmap
                try
                {
                    // The pixel memory belongs to the DIB section, so BitmapSource.Create must
                    // copy it here, before the lifetime deletes the section.
                    var result = BitmapSource.Create(
                        cx, cy, 96, 96, (alpha == AlphaChannel.Yes) ? PixelFormats.Pbgra32 : PixelFormats.Bgr32,
                        null, (IntPtr)pBitsBack, cx * cy * 4, cx * 4);
                    result.Freeze();
                    return result;
                }
                catch (Exception)
                {
                    throw;
                }
                #endregion
            }
        }

        #endregion

        /// <summary>
        /// A frozen WPF image of the icon.
        /// </summary>
        [NotNull]
        public static BitmapSource ToAvalonImageSource([NotNull] this Icon icon)
        {
            if (icon == null)
                throw new ArgumentNullException("icon");
            // A frozen image can be read from any thread and is not tracked for changes.
            BitmapSource image = Imaging.CreateBitmapSourceFromHIcon(icon.Handle, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            image.Freeze();
            return image;
        }

        /// <summary>
        /// Usage 0 is DIB_RGB_COLORS; the return value is the number of scan lines copied, or 0 on
        /// failure.
        /// </summary>
        [DllImport("gdi32.dll")]
        private static extern int GetDIBits(IntPtr hdc, IntPtr hbmp, uint uStartScan, uint cScanLines, IntPtr lpvBits, IntPtr lpbi, uint uUsage);

        /// <summary>
        /// Yes selects premultiplied Pbgra32 output; No selects Bgr32, in which the fourth byte is
        /// ignored.
        /// </summary>
        public enum AlphaChannel
        {
            No = 0,
            Yes = 1
        }
    }
}
