/*
 * Declares raw P/Invoke entry points into gdi32.dll for device contexts, bitmaps, pens, brushes,
 * regions and blitting. Handles travel as void* (IntPtr only for CreateRoundRectRgn), so callers
 * need an unsafe context and own every handle they create. Objects made by the Create* calls are
 * released with DeleteObject, and memory DCs with DeleteDC. SelectObject returns the previously
 * selected object, which callers put back before deleting their own.
 */
using System;
using System.Runtime.InteropServices;
using JetBrains.Interop.WinApi.Declarations.Structures;

namespace JetBrains.Interop.WinApi
{
  public static class Gdi32Dll
  {
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int BitBlt(void* hdcDest, int nXDest, int nYDest, int nWidth, int nHeight, void* hdcSrc, int nXSrc, int nYSrc, uint dwRop);

    /// <summary>
    /// Marshal.GetLastWin32Error gives the failure cause only for declarations with SetLastError =
    /// true; BitBlt, DeleteDC, DeleteObject, GdiFlush and SelectObject lack it.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe void* CreateCompatibleDC(void* hdc);

    /// <summary>
    /// CharSet.Unicode marshals the three strings as UTF-16, matching the W entry point that
    /// ExactSpelling names here.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe void* CreateDCW(string lpszDriver, string lpszDevice, string lpszOutput, void* lpInitData);

    [DllImport("gdi32.dll", SetLastError = true)]
    public static extern unsafe int GetDeviceCaps(void* hdc, int capindex);

    /// <summary>
    /// On success ppvBits receives the pixel buffer owned by the returned bitmap; it stays valid
    /// until DeleteObject, and GdiFlush should run before reading it after GDI drawing.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe void* CreateDIBSection(void* hdc, BITMAPINFO* pbmi, uint iUsage, void** ppvBits, void* hSection, int dwOffset);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe void* CreateDIBitmap(void* hdc, BITMAPINFOHEADER* lpbmih, uint fdwInit, void* lpbInit, BITMAPINFO* lpbmi, uint fuUsage);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe void* CreatePen(int fnPenStyle, int nWidth, uint crColor);

    /// <summary>
    /// Returns IntPtr rather than void*, so it can be called from safe code.
    /// </summary>
    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern IntPtr CreateRoundRectRgn(int nLeftRect, int nTopRect, int nRightRect, int nBottomRect, int nWidthEllipse, int nHeightEllipse);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int DeleteDC(void* hDC);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe int DeleteObject(void* hGDIObj);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern int GdiFlush();

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe void* GetStockObject(int fnObject);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true)]
    public static extern unsafe void* SelectObject(void* hDC, void* hGDIObj);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int StretchBlt(void* hdcDest, int nXOriginDest, int nYOriginDest, int nWidthDest, int nHeightDest, void* hdcSrc, int nXOriginSrc, int nYOriginSrc, int nWidthSrc, int nHeightSrc, uint dwRop);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe void* CreateSolidBrush(uint crColor);

    [DllImport("gdi32.dll", CharSet = CharSet.Unicode, ExactSpelling = true, SetLastError = true)]
    public static extern unsafe int Rectangle(void* hdc, int nLeftRect, int nTopRect, int nRightRect, int nBottomRect);
  }
}
