/*
 * Attaches to a native text-view window for a given VsEditPaneWindow, lets the pane move and
 * resize it, and traces attach and release when tracing is on.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Interop.WinApi;
using JetBrains.TextControl;
using JetBrains.Util;

namespace JetBrains.VsIntegration.Whidbey.TextControl.TextViewShimImpl {
  internal class VsTextViewWindow : NativeWindow {
    [NotNull] private readonly VsEditPaneWindow myEditPaneWindow;

    public VsTextViewWindow([NotNull] VsEditPaneWindow editpane) {
      if (editpane == null) throw new ArgumentNullException("editpane");

      myEditPaneWindow = editpane;
    }

    [NotNull]
    public VsEditPaneWindow EditPane {
      get { return myEditPaneWindow; }
    }

    /// <summary>
    /// Because `new` hides the base method, the trace runs only when the call is made through a
    /// VsTextViewWindow reference.
    /// </summary>
    public new void AssignHandle(IntPtr handle) {
      base.AssignHandle(handle);
      Trace("Subclassed.");
    }

    /// <summary>
    /// Does nothing until a handle is attached. A null insert-after handle with no SWP_NOZORDER
    /// places the window at the top of the z-order; the flags also keep it inactive, recompute its
    /// frame and show it.
    /// </summary>
    public void SetBounds(Rectangle bounds) {
      if (Handle == IntPtr.Zero)
        return;

      Trace(string.Format("SetBounds to {0}.", bounds));

      Win32Declarations.SetWindowPos(Handle,
                                     IntPtr.Zero,
                                     bounds.X,
                                     bounds.Y,
                                     bounds.Width,
                                     bounds.Height,
                                     SetWindowPosFlags.SWP_NOACTIVATE | SetWindowPosFlags.SWP_FRAMECHANGED | SetWindowPosFlags.SWP_SHOWWINDOW);
    }

    private void Trace(string message) {
      if (TextControlManager.OptionTrace)
        Logger.LogMessage(string.Format(@"[VsTextViewShared] VsTextViewWindow({0:X08}) {1}",
                                        (uint) EditPane.TextView.GetHashCode(),
                                        message ?? "<NULL>"));
    }

    /// <summary>
    /// The trace runs after the handle is released, so it records the completed detach.
    /// </summary>
    public override void ReleaseHandle() {
      base.ReleaseHandle();
      Trace("Unsubclassed.");
    }
  }
}
