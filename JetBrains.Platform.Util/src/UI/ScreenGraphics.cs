/*
 * Supplies a Graphics for the whole display. On the first read it creates a DC for "DISPLAY",
 * wraps it and caches both. The constructor that takes a control uses the control's own Graphics
 * at once if the control is live with a handle. Otherwise Graphics falls back to the display DC.
 * Dispose(true) disposes the Graphics and deletes the DC. The finalizer deletes only the DC and
 * logs that disposal was skipped.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.Util;

namespace JetBrains.UI
{
  internal sealed class ScreenGraphics: IGraphicsContainer
  {
    private bool myDisposed;
    [CanBeNull] private Graphics myGraphics;
    /// <summary>
    /// This is non-null only for a DC created here, so a Graphics taken from a control never causes
    /// a DeleteDC call.
    /// </summary>
    private unsafe void* /*HDC*/ myHdc;

    public ScreenGraphics()
    {
    }

    public ScreenGraphics([NotNull] Control control)
    {
      if (control == null)
        throw new ArgumentNullException("control");

      if (control.IsDisposed)
        return;

      if (!control.IsHandleCreated)
        return;

      myGraphics = control.CreateGraphics();
    }

    #region Implementation of IGraphicsContainer

    [NotNull]
    public unsafe Graphics Graphics
    {
      get
      {
        if (myDisposed) throw new ObjectDisposedException(GetType().FullName);
        // A Graphics set by the control constructor skips DC creation entirely.
        if (myGraphics == null && myHdc == null)
        {
          unsafe
          {
            myHdc = Gdi32Dll.CreateDCW("DISPLAY", null, null, null);
          }
          if (myHdc == null)
            throw new System.ComponentModel.Win32Exception();
          myGraphics = Graphics.FromHdc(unchecked((IntPtr) myHdc)).SetHighQuality();
        }
        return myGraphics;
      }
    }

    public static implicit operator Graphics(ScreenGraphics sg)
    {
      return sg.Graphics;
    }

    #endregion

    private unsafe void Dispose(bool disposed)
    {
      myDisposed = true;
      // The finalizer passes false and leaves the managed Graphics untouched.
      if (disposed)
      {
        if (myGraphics != null)
        {
          myGraphics.Dispose();
          myGraphics = null;
        }
      }

      if (myHdc != null)
      {
        Gdi32Dll.DeleteDC(myHdc);
        myHdc = null;
      }
    }

    ~ScreenGraphics()
    {
      Dispose(false);
      Logger.LogError("The object of type “{0}” has not been disposed of.", GetType().AssemblyQualifiedName);
    }

    #region Implementation of IDisposable

    public void Dispose()
    {
      Dispose(true);
      GC.SuppressFinalize(this);
    }

    #endregion
  }
}
