/*
 * Wraps a WinForms control and creates its Graphics lazily, on the first read of Graphics. After
 * that read it caches the Graphics and drops the control reference, so later reads return the same
 * object without looking at the control again. Dispose clears the control and disposes any cached
 * Graphics, after which Graphics throws ObjectDisposedException. IsGoodControl lets callers check
 * that a control is live and has a handle before wrapping it.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;

namespace JetBrains.UI
{
  internal sealed class ControlGraphicsContainer: IGraphicsContainer
  {
    [CanBeNull] private Control myControl;
    [CanBeNull] private Graphics myGraphics;

    public ControlGraphicsContainer([NotNull] Control control)
    {
      if (control == null)
        throw new ArgumentNullException("control");
      myControl = control;
    }

    public static bool IsGoodControl([NotNull] Control control)
    {
      if (control == null)
        throw new ArgumentNullException("control");

      if (control.IsDisposed)
        return false;

      if (!control.IsHandleCreated)
        return false;

      return true;
    }

    #region IGraphicsContainer Members

    public void Dispose()
    {
      myControl = null;
      if (myGraphics != null)
      {
        myGraphics.Dispose();
        myGraphics = null;
      }
    }

    public Graphics Graphics
    {
      get
      {
        // Both fields are null only after Dispose, because myControl is cleared only once
        // myGraphics has been set.
        if (myControl == null && myGraphics == null)
          throw new ObjectDisposedException(GetType().FullName);
        if (myGraphics == null)
        {
          // This catches a control that was disposed between construction and the first read of
          // Graphics.
          if (myControl == null || myControl.IsDisposed)
            throw new InvalidOperationException(
              string.Format(
                "The control “{0}” has been disposed on the span between the Graphics Container creation and getting the Graphics object.",
                myControl != null ? myControl.GetType().FullName : "<NULL>"));

          myGraphics = myControl.CreateGraphics().SetHighQuality();
          // From here on, myGraphics alone marks the container as live.
          myControl = null;
        }
        return myGraphics;
      }
    }

    #endregion
  }
}
