/*
 * Wraps an existing scroll bar child window of an edit pane so it can be moved and resized. It
 * creates no window: AssignHandle attaches to a handle, such as one found by GetScrollBarHandle,
 * and ReleaseHandle detaches, both logging when tracing is on. SetBounds does nothing until a
 * handle is attached.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Interop.WinApi;
using JetBrains.Annotations;
using JetBrains.Platform.CommonServices.TextControlServices;
using JetBrains.TextControl;
using JetBrains.Util;


namespace JetBrains.VsIntegration.Whidbey.TextControl.TextViewShimImpl
{
  internal class VsScrollBarWindow : NativeWindow
  {
    /// <summary>
    /// Values are the dialog control ids passed to GetDlgItem.
    /// </summary>
    internal enum VsScrollBarControlId
    {
      /// <summary>Horizontal scrollbar identifier.</summary>
      Horizontal = 1,
      /// <summary>Vertical scrollbar identifier.</summary>
      Vertical = 2
    }

    [NotNull]
    readonly VsEditPaneWindow myEditPane;

    /// <summary>
    /// The constructor always overwrites this initial value.
    /// </summary>
    readonly VsScrollBarControlId myOrientation = VsScrollBarControlId.Horizontal;

    public VsScrollBarWindow([NotNull] VsEditPaneWindow editpane, VsScrollBarControlId orientation)
    {
      if (editpane == null)
        throw new ArgumentNullException("editpane");

      myEditPane = editpane;
      myOrientation = orientation;
    }

    [NotNull]
    public VsEditPaneWindow EditPane
    {
      get { return myEditPane; }
    }

    /// <summary>
    /// Hides the base method with new, so a call through a NativeWindow reference skips the trace.
    /// </summary>
    public new void AssignHandle(IntPtr handle)
    {
      Trace("Subclassed.");
      base.AssignHandle(handle);
    }

    public void SetBounds(Rectangle bounds)
    {
      if (Handle == IntPtr.Zero)
        return;

      Trace(String.Format("SetBounds to {0}.", bounds));
      Win32Declarations.SetWindowPos(Handle, IntPtr.Zero, bounds.X, bounds.Y, bounds.Width, bounds.Height, SetWindowPosFlags.NoZOrder | SetWindowPosFlags.NoCopyBits | SetWindowPosFlags.NoOwnerZOrder | SetWindowPosFlags.NoActivate);
    }

    /// <summary>
    /// GetDlgItem yields a null handle when the parent has no child with that id, giving
    /// IntPtr.Zero.
    /// </summary>
    internal static unsafe IntPtr GetScrollBarHandle(VsScrollBarControlId orientation, IntPtr hwndParent)
    {
      return new IntPtr(User32Dll.GetDlgItem((void*) hwndParent, (int) orientation));
    }

    internal VsScrollBarControlId Orientation
    {
      get { return myOrientation; }
    }

    void Trace(string message)
    {
      if (TextControlManager.OptionTrace)
      {
        // Tagged with the text view's hash so both scroll bars of one view share it, with
        // orientation telling them apart.
        Logger.LogMessage(
          string.Format("[VsTextViewShared] VsScrollBarWindow({0:X08}, {1}) {2}",
            (uint) myEditPane.TextView.GetHashCode(),
            myOrientation,
            message ?? "<NULL>"));
      }
    }

    public override void ReleaseHandle()
    {
      Trace("Unsubclassed.");
      base.ReleaseHandle();
    }
  }
}
