/*
 * Gives a Graphics for a raw window handle. The device context comes from GetDC on the first read
 * of Graphics and goes back through ReleaseDC when the container is disposed. The handle is
 * checked with IsWindow at construction and again just before GetDC. Dispose disposes the Graphics
 * and releases the DC. The finalizer releases only the DC and logs an error, since the object was
 * never disposed.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

namespace JetBrains.UI
{
  internal sealed class GetDcGraphicsContainer : IGraphicsContainer
  {
    private bool myDisposed;
    [CanBeNull] private Graphics myGraphics;
    private IntPtr myHdc = IntPtr.Zero;
    private IntPtr myHwnd = IntPtr.Zero;

    public GetDcGraphicsContainer(IntPtr hwnd)
    {
      if (hwnd == IntPtr.Zero)
        throw new ArgumentNullException("hwnd");
      if (!User32Dll.Helpers.IsWindow(hwnd))
        throw new InvalidOperationException(string.Format("The HWND you have passed does not point to a valid window."));

      myHwnd = hwnd;
    }

    /// <summary>
    /// The flag is true from Dispose() and false from the finalizer, where the managed Graphics is
    /// left alone and only the native DC is released.
    /// </summary>
    private void Dispose(bool disposed)
    {
      myDisposed = true;
      if (disposed)
      {
        if (myGraphics != null)
        {
          myGraphics.Dispose();
          myGraphics = null;
        }
      }
      if (myHdc != IntPtr.Zero)
      {
        // The handle and DC are cleared together, and ReleaseDC needs both, so a DC without a
        // handle means the fields are out of step.
        if (myHwnd == IntPtr.Zero)
          throw new InvalidOperationException(string.Format("The HDC is still available, but the window is not."));
        Win32Declarations.ReleaseDC(myHwnd, myHdc);
        myHdc = IntPtr.Zero;
        myHwnd = IntPtr.Zero;
      }
    }

    ~GetDcGraphicsContainer()
    {
      Dispose(false);
      Logger.LogError("The object of type “{0}” has not been disposed of.", GetType().AssemblyQualifiedName);
    }

    #region IGraphicsContainer Members

    public void Dispose()
    {
      Dispose(true);
      // Without this, the finalizer would run later and log a false "not disposed" error.
      GC.SuppressFinalize(this);
    }

    public Graphics Graphics
    {
      get
      {
        if (myDisposed) throw new ObjectDisposedException(GetType().AssemblyQualifiedName);
        // Checking both fields means GetDC is called at most once per container.
        if (myGraphics == null && myHdc == IntPtr.Zero)
        {
          if (myHwnd == IntPtr.Zero)
            throw new InvalidOperationException(string.Format("The window handle is not available."));

          if (!User32Dll.Helpers.IsWindow(myHwnd))
            throw new InvalidOperationException(string.Format("The window handle given to the graphics container is not a valid window anymore at the point where the DC is actually being created."));

          myHdc = Win32Declarations.GetDC(myHwnd);
          // GetDC returns zero on failure, and a Win32Exception built with no arguments carries
          // the last Win32 error code.
          if (myHdc == IntPtr.Zero)
            throw new Win32Exception();

          myGraphics = Graphics.FromHdc(myHdc).SetHighQuality();
        }
        return myGraphics;
      }
    }

    #endregion
  }
}
