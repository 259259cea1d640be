/*
 * Keeps a WPF WriteableBitmap that callers repaint with GDI+ and then draw into a DrawingContext.
 * Each PaintGdip call first records the logical size, which may recreate the bitmap according to
 * the ResizePolicy. It then renders FRender into a temporary screen-compatible DIB section sized
 * like the current bitmap, copies those bytes into the bitmap's back buffer and marks the logical
 * area dirty. Render draws the bitmap stretched to the target rectangle under Exact, or at its
 * natural scale and clipped under Lazy, and does nothing until PaintGdip has run once.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Util;
using JetBrains.Util.Memory;
using Size = System.Windows.Size;

#pragma warning disable 618
namespace JetBrains.UI.CrossFramework
{
    public class GdipWritableAvalonBitmap : IDisposable
    {
        #region Private fields, properties

        readonly AvalonBitmapInterop.AlphaChannel myAlpha;

        /// <summary>
        /// Null until the first PaintGdip; replaced with a new bitmap whenever a resize is
        /// required.
        /// </summary>
        [CanBeNull]
        WriteableBitmap myBitmap;

        /// <summary>
        /// The size the caller last requested; under Lazy it can be smaller than the bitmap's pixel
        /// size.
        /// </summary>
        Size? myLogicalSize;

        readonly ResizePolicy myResizePolicy;

        readonly ObsoleteLifetimeAndDefinitionAtTheSameTime Disposables =
            (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance);

        /// <summary>
        /// Exact keeps the bitmap equal to the logical size. Lazy rounds up to larger sizes and
        /// keeps the bitmap until it is too small or at least twice too large, trading memory for
        /// fewer reallocations.
        /// </summary>
        public enum ResizePolicy
        {
            Exact,
            Lazy
        }

        #endregion

        #region Construction & Stuff

        public GdipWritableAvalonBitmap(ResizePolicy policy, AvalonBitmapInterop.AlphaChannel alpha)
        {
            myResizePolicy = policy;
            myAlpha = alpha;
        }

        #endregion

        #region Paint, Size Management

        public unsafe void PaintGdip(Size sizeNew, [NotNull] Action<Graphics> FRender)
        {
            #region Initial input checking.
            if (FRender == null)
                throw new ArgumentNullException("FRender");
            SetLogicalSize(sizeNew); // could throw
            if (myBitmap == null) // impossible, really
                throw new InvalidOperationException("The back bitmap is not available at the moment.");
            // The DIB is sized from the bitmap's pixels rather than sizeNew, so under Lazy FRender
            // draws onto a larger canvas, such as 512 × 256 for a 300 × 200 request.
            var size = new Size(myBitmap.PixelWidth, myBitmap.PixelHeight);
            if (size.IsEmpty || size.IsNanOrInf() || size.Width < 0.0 || size.Height < 0.0)
                throw new InvalidOperationException("Invalid size.");
            #endregion

            int cx = Math.Max(1, (int)size.Width), cy = Math.Max(1, (int)size.Height);
            using (var ltdef = (ObsoleteLifetimeAndDefinitionAtTheSameTime)Lifetimes.Define(EternalLifetime.Instance))
            {
                var lt = ltdef;

                #region Create BitmapInfo
                var bminfo = new JetBrains.Interop.WinApi.Declarations.Structures.BITMAPINFO();
                bminfo.bmiColors = null;
                bminfo.bmiHeader.biSize = (uint)Marshal.SizeOf(bminfo.bmiHeader);
                bminfo.bmiHeader.biWidth = +cx;
                // A negative height makes the DIB top-down, matching the row order of the
                // WriteableBitmap back buffer.
                bminfo.bmiHeader.biHeight = -cy;
                bminfo.bmiHeader.biPlanes = 1;
                bminfo.bmiHeader.biBitCount = 32;
                bminfo.bmiHeader.biCompression = 0;
                #endregion

                #region Create DC and back bitmap
                void* hdcScreen = null;
                // Each bracket acquires immediately and releases when the using block ends, so the
                // DC, the section and the selection are undone even if FRender or the copy throws.
                lt.AddBracket(() => { hdcScreen = JetBrains.Interop.WinApi.Gdi32Dll.CreateDCW("DISPLAY", null, null, null); }, () => { JetBrains.Interop.WinApi.Gdi32Dll.DeleteDC(hdcScreen); });
                if (hdcScreen == null)
                    throw new Win32Exception("Getting DISPLAY DC FAIL.");
                void* hdcBack = null;
                lt.AddBracket(() => { hdcBack = JetBrains.Interop.WinApi.Gdi32Dll.CreateCompatibleDC(hdcScreen); }, () => { JetBrains.Interop.WinApi.Gdi32Dll.DeleteDC(hdcBack); });
                if (hdcBack == null)
                    throw new Win32Exception("Getting screen-compatible DC FAIL.");
                void* hbmpBack = null; void* pBitsBack = null;
                // The addresses are taken outside the lambda because C# forbids taking the address
                // of a captured local inside an anonymous function.
                void** ppBitsBack = &pBitsBack;
                JetBrains.Interop.WinApi.Declarations.Structures.BITMAPINFO* pbmpinfo = &bminfo;
                lt.AddBracket(() => { hbmpBack = JetBrains.Interop.WinApi.Gdi32Dll.CreateDIBSection(hdcBack, pbmpinfo, 0, ppBitsBack, null, 0); }, () => { JetBrains.Interop.WinApi.Gdi32Dll.DeleteObject(hbmpBack); });
                if (hbmpBack == null)
                    throw new Win32Exception("The back bitmap DIB Section could not be created.");
                void* hbmpBackOld = null;
                lt.AddBracket(() => { hbmpBackOld = JetBrains.Interop.WinApi.Gdi32Dll.SelectObject(hdcBack, hbmpBack); }, () => JetBrains.Interop.WinApi.Gdi32Dll.SelectObject(hdcBack, hbmpBackOld));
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
                    // The DIB bits are copied next, so queued GDI drawing must be completed first.
                    JetBrains.Interop.WinApi.Gdi32Dll.GdiFlush();
                    #endregion
                }

                #region Blit into memory and tell Avalon the bitmap is dirty.
                // Lock gives exclusive access to BackBuffer; Unlock in the finally block lets WPF
                // pick up the dirty rectangle.
                myBitmap.Lock();
                try
                {
                    // The copy below moves both buffers as one block, so the row widths must
                    // match: a 512-pixel-wide 32-bit bitmap needs a 2048-byte stride.
                    if (myBitmap.BackBufferStride != size.Width * 4)
                        throw new InvalidOperationException("The Avalon bitmap stride does not meet the GDI backplane stride.");
                    MemoryUtil.CopyMemory((byte*)pBitsBack, (byte*)(IntPtr)myBitmap.BackBuffer, (int)(size.Width * 4 * size.Height));
                    // Only the logical area is marked for redraw, which is also the only part
                    // Render shows under Lazy.
                    myBitmap.AddDirtyRect(new Int32Rect(0, 0, (int)sizeNew.Width, (int)sizeNew.Height));
                }
                finally
                {
                    myBitmap.Unlock();
                }
                #endregion

            }
        }

        public void Render(DrawingContext dc, Rect rect)
        {
            if (myBitmap == null)
                return;
            if (!myLogicalSize.HasValue)
                return;

            var logicalSize = myLogicalSize.Value;
            switch (myResizePolicy)
            {
                case ResizePolicy.Exact:
                    {
                        dc.DrawImage(myBitmap, rect);
                        break;
                    }
                case ResizePolicy.Lazy:
                    {
                        dc.PushClip(new RectangleGeometry(rect));
                        try
                        {
                            // This scales the bitmap so that one logical unit maps to one rect
                            // unit, then clips the surplus. With logical width 300, bitmap width
                            // 512 and a 300-wide rect, the image is drawn 512 wide and only its
                            // left 300 are visible.
                            var imgRect = new Rect(
                                rect.X, rect.Y,
                                rect.Width * (myBitmap.Width/logicalSize.Width),
                                rect.Height * (myBitmap.Height/logicalSize.Height));
                            dc.DrawImage(myBitmap, imgRect);
                        }
                        finally
                        {
                            dc.Pop();
                        }
                        break;
                    }
            }
        }

        #endregion

        #region Size Setter

        /// <summary>
        /// Below the characteristic size, this rounds up to the next power of two; at or above it,
        /// it rounds up to a whole multiple. With 1920 as the characteristic, 300 gives
        /// 2^ceil(8.23) = 512 and 2000 gives 2 × 1920 = 3840.
        /// </summary>
        private static double ChooseBitmapSizeByPolicy_LazyDim(double exact, double characteristic)
        {
            if (exact < characteristic)
                return Math.Pow(2, Math.Ceiling(Math.Log(exact, 2)));
            else
                return Math.Ceiling(exact/characteristic)*characteristic;
        }

        private Size ChooseBitmapSizeByPolicy(Size sizeLogical)
        {
            switch (myResizePolicy)
            {
                case ResizePolicy.Exact:
                    {
                        return sizeLogical;
                    }
                case ResizePolicy.Lazy:
                    {
                        // The maximized primary screen dimensions serve as the characteristic
                        // sizes for width and height.
                        return new Size(
                            ChooseBitmapSizeByPolicy_LazyDim(sizeLogical.Width, SystemParameters.MaximizedPrimaryScreenWidth),
                            ChooseBitmapSizeByPolicy_LazyDim(sizeLogical.Height, SystemParameters.MaximizedPrimaryScreenHeight));
                    }
                default:;
                    throw new InvalidOperationException("Unexpected resize policy.");
            }
        }

        private void RecreateBitmap(Size sizeLogical)
        {
            var sizePhys = ChooseBitmapSizeByPolicy(sizeLogical);
            // Reallocation is skipped when the chosen pixel size already matches, so the existing
            // bitmap and its content are kept.
            if (myBitmap != null && myBitmap.PixelWidth == sizePhys.Width && myBitmap.PixelHeight == sizePhys.Height)
                return;
            Logger.LogMessage("[GWAB] Actually resizing the bitmap to physical size {0}, logical size is {1}.", sizePhys, sizeLogical);
            // Ceiling turns fractional Exact sizes into whole pixels, so 100.4 becomes 101; the
            // old bitmap's content is dropped.
            myBitmap = new WriteableBitmap(
                (int)Math.Ceiling(sizePhys.Width), (int)Math.Ceiling(sizePhys.Height), 96, 96, (myAlpha == AvalonBitmapInterop.AlphaChannel.Yes) ? PixelFormats.Pbgra32 : PixelFormats.Bgr32, null);
        }

        private void SetLogicalSize(Size sizeLogical)
        {
            // Sizes for which IsCollapsed holds are rejected before anything is stored.
            if (sizeLogical.IsCollapsed())
                throw new ArgumentOutOfRangeException("sizeLogical", sizeLogical, "Size must not be collapsed.");

            #region Ignore call if the same or equal size
            // A nullable comparison, so the first call compares null with a value and continues.
            if (myLogicalSize == sizeLogical)
                return;
            #endregion

            myLogicalSize = sizeLogical;
            bool resizeRequired;
            switch (myResizePolicy)
            {
                case ResizePolicy.Exact:
                    {
                        resizeRequired = true; // needs to be resized in any case.
                        break;
                    }
                case ResizePolicy.Lazy:
                    {
                        if (myBitmap == null) // first time
                            resizeRequired = true;
                        else
                        {
                            resizeRequired = false;
                            var sizePixel = new Size(myBitmap.PixelWidth, myBitmap.PixelHeight);
                            // The bitmap grows when the logical size no longer passes
                            // IsConstrained against the pixel size, and shrinks when it is at
                            // least twice as large in either dimension. A 512-wide bitmap survives
                            // logical 300 (ratio 1.7) but is rebuilt at 250 (ratio 2.05), becoming
                            // 256.
                            if (!sizeLogical.IsConstrained(sizePixel))
                                resizeRequired = true;
                            if (sizePixel.Width / sizeLogical.Width >= 2 || sizePixel.Height / sizeLogical.Height >= 2)
                                resizeRequired = true;
                        }
                        break;
                    }
                default:
                    {
                        throw new InvalidOperationException("Unexpected resize policy.");
                    }
            }

            if (resizeRequired)
                RecreateBitmap(sizeLogical);
        }

        #endregion

        #region IDisposable Members

        public void Dispose()
        {
            // Terminating the lifetime runs whatever cleanup has been registered with Disposables.
            Disposables.Terminate();
        }

        #endregion
    }
}
