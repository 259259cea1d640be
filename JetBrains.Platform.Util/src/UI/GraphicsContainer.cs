using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;

namespace JetBrains.UI
{
  public static class GraphicsContainer
  {
    /// <summary>
    /// Creates a graphics container by calling <code>Control.CreateGraphics</code>, lazily.
    /// </summary>
    /// <remarks>
    /// The container calls <code>CreateGraphics</code> only when the <code>Graphics</code>
    /// property is first accessed. The container may check that the control is
    /// still alive at that point, and then throw <code>InvalidOperationException</code>
    /// stating so. If the container is created with a dead control, but its
    /// <code>Graphics</code> is not used before the container is <code>Dispose</code>d,
    /// no exception (of any kind) will be thrown.
    /// </remarks>
    /// <param name="control">
    /// The control for <code>Control.CreateGraphics</code> to be called for.
    /// </param>
    /// <returns>
    /// The graphics container wrapping the created graphics.
    /// </returns>
    public static IGraphicsContainer FromControl(Control control)
    {
      if (control == null)
        throw new ArgumentNullException("control");

      // A disposed or handle-less control falls back to screen graphics instead of failing later,
      // which the remarks above do not mention.
      if (!ControlGraphicsContainer.IsGoodControl(control))
      {
        return new ScreenGraphics();
      }

      return new ControlGraphicsContainer(control);
    }

    /// <summary>
    /// Creates a graphics container for the specified window handle by calling
    /// <code>User32.GetDC</code>, lazily.
    /// </summary>
    /// <param name="hwnd">
    /// The handle to Win32 window to have the container's graphics created for.
    /// </param>
    /// <returns>
    /// The graphics container wrapping the created graphics or the provided one, depending on the parameter passed.
    /// </returns>
    /// <remarks>
    /// Must be used when the specified handle does not have a Control instance associated with
    /// it (and thus the <code>FromControl</code> method can not be used). This method should come
    /// handy when, for example, drawing on the desktop window (via handle <code>User32.GetDesktopWindow()</code>,
    /// whose purpose in life is exactly that.
    /// </remarks>
    public static IGraphicsContainer FromGetDc(IntPtr hwnd)
    {
      return new GetDcGraphicsContainer(hwnd);
    }

    /// <summary>
    /// Creates a graphics container for a known graphics.
    /// </summary>
    /// <param name="g">
    /// The graphics to be associated with the returned container.
    /// </param>
    /// <returns>
    /// The graphics container wrapping the created graphics or the provided one, depending on the parameter passed.
    /// </returns>
    public static IGraphicsContainer FromGraphics(Graphics g)
    {
      return new SimpleGraphicsContainer(g);
    }

    /// <summary>
    /// Returns a graphics container that either wraps the given graphics, or creates a proper graphics container
    /// for the desigated control when the given graphics object is retrieved for the first time.
    /// </summary>
    /// <param name="g">
    /// The graphics to be wrapped. Do not use the container retrieved from this method if you pass a non-null graphics
    /// here, as long as the container is checking that it beinge called for the right control may throw an exception
    /// which will be not at all related to the case you have a non-null graphics in hand.
    /// </param>
    /// <param name="control">
    /// The control to get a graphics for, in case the first parameter is <code>null</code>.
    /// </param>
    /// <returns></returns>
    /// <remarks>
    /// This method effectively lets the caller (and only the caller) decide whether they want to pass a graphics object
    /// or a control object to be retrieved graphics for. Note that, as long as any of the two may be requested for never,
    /// no checks are done as to whether the other parameter has been passed non-null, so it's not recommended to pass
    /// non-nulls for both the parameters. 
    /// </remarks>
    public static IGraphicsContainer FromGraphicsOrControl(Graphics g, Control control)
    {
      // The control is required even when a graphics is supplied and will never be used.
      if (control == null)
        throw new ArgumentNullException("control");

      // A supplied graphics is wrapped as-is and is not disposed by the container.
      return g != null ?
        new SimpleGraphicsContainer(g) :
        new ControlGraphicsContainer(control);
    }

    /// <summary>
    /// Creates an containerener for situations where Graphics are not needed in any manner at all.
    /// </summary>
    /// <returns>
    /// The graphics container that is more or less checks its own lack of utility, a somewhat self-fulfilling expression.
    /// </returns>
    /// <remarks>This method is useful for cases where <code>Graphics</code> are conditionally needed only. Try always
    /// passing a graphics container around, never pass graphics and control around, though.</remarks>
    public static IGraphicsContainer FromNothing()
    {
      return new HollowGraphicsContainer();
    }

    /// <summary>
    /// Creates a graphics container for the Win32 window with the specified handle, for use inside
    /// the WM_PAINT message handling.
    /// </summary>
    /// <param name="control">
    /// The control to retrieve the container's graphics for. Cannot be <code>null</code>.
    /// </param>
    /// <returns>
    /// The container providing the retrieved graphocs.
    /// </returns>
    public static IGraphicsContainer FromPainting(Control control)
    {
      if (control == null)
        throw new ArgumentNullException("control");

      // Reading Handle may force creation of the control's window handle.
      return new PaintGraphicsContainer(control.Handle);
    }

    public static IGraphicsContainer FromPainting(IntPtr hwnd)
    {
      return new PaintGraphicsContainer(hwnd);
    }

    public static IGraphicsContainer FromScreen()
    {
      return new ScreenGraphics();
    }

    /// <summary>
    /// Currently returns the graphics unchanged; every container routes its new graphics through
    /// here, so quality settings added here apply everywhere.
    /// </summary>
    [NotNull]
    public static Graphics SetHighQuality([NotNull] this Graphics graphics)
    {
      return graphics;
    }
  }
}
