/*
 * Wraps one paint cycle of a window. The first read of Graphics calls BeginPaint and builds a
 * Graphics over the returned DC. Dispose disposes that Graphics first and then calls EndPaint with
 * the same PAINTSTRUCT. The handle must be a window at construction.
 */
using System;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;

namespace JetBrains.UI
{
  internal sealed class PaintGraphicsContainer : IGraphicsContainer
  {
    private bool myDisposed;
    [CanBeNull] private Graphics myGraphics;
    private readonly IntPtr myHwnd;
    /// <summary>
    /// BeginPaint fills this structure and EndPaint must get the same one back.
    /// </summary>
    private PAINTSTRUCT myPaintStruct;

    public PaintGraphicsContainer(IntPtr hwnd)
    {
      if (!User32Dll.Helpers.IsWindow(hwnd))
        throw new ArgumentException("The hwnd is not a window handle.", "hwnd");
      myHwnd = hwnd;
    }

    #region IGraphicsContainer Members

    public void Dispose()
    {
      myDisposed = true;
      if (myGraphics != null)
      {
        myGraphics.Dispose();
        // EndPaint runs only if BeginPaint returned a non-zero DC, because myGraphics is set only
        // in that case.
        Win32Declarations.EndPaint(myHwnd, ref myPaintStruct);
        myGraphics = null;
      }
    }

    public Graphics Graphics
    {
      get
      {
        if (myDisposed) throw new ObjectDisposedException(GetType().FullName);
        if (myGraphics == null)
        {
          IntPtr hdc = Win32Declarations.BeginPaint(myHwnd, ref myPaintStruct);
          if (hdc == IntPtr.Zero)
            throw new System.ComponentModel.Win32Exception();
          myGraphics = Graphics.FromHdc(hdc).SetHighQuality();
        }
        return myGraphics;
      }
    }

    #endregion

    /// <summary>
    /// The conversion goes through the Graphics getter, so it begins painting on first use and
    /// throws once the container is disposed.
    /// </summary>
    public static implicit operator Graphics(PaintGraphicsContainer pg)
    {
      return pg.Graphics;
    }
  }
}
