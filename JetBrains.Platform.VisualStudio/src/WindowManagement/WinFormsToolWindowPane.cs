/*
 * Windows Forms tool window pane. Visual Studio gets a root user control as the pane's window, and
 * whatever control HostedControl holds is docked to fill it and swapped out when the property
 * changes. The pane also serves IOleCommandTarget from its frame's undo manager. It keeps certain
 * navigation keys out of WinForms pre-processing.
 */
namespace JetBrains.VsIntegration.WindowManagement
{
  using System;
  using System.Windows.Forms;
  using JetBrains.DataFlow;
  using JetBrains.UI.CommonControls;
  using JetBrains.UI.CrossFramework;
  using Microsoft.VisualStudio;
  using Microsoft.VisualStudio.OLE.Interop;

  internal class WinFormsToolWindowPane : ToolWindowPaneBase
  {
    private readonly ToolWindowPaneRootControl myUserControl;
    private readonly IProperty<EitherControl> myHostedControl;

    public WinFormsToolWindowPane(Lifetime lifetime)
    {
      myUserControl = new ToolWindowPaneRootControl();

      myHostedControl = new Property<EitherControl>(lifetime, "WinFormsToolWindowPane::HostedControl");
      // Each non-null value is added when set and removed when its value lifetime ends, that is,
      // when the property changes or the pane's lifetime ends.
      myHostedControl.ForEachValue_NotNull(lifetime, (lt, value) =>
        {
          lt.AddBracket(() => AddControl((Control) value), () => RemoveControl((Control) value));
        });
    }

    public UserControl UserControl
    {
      get { return myUserControl; }
    }

    public override IProperty<EitherControl> HostedControl
    {
      get { return myHostedControl; }
    }

    private void AddControl(Control control)
    {
      control.Dock = DockStyle.Fill;
      UserControl.Controls.Add(control);
    }

    private void RemoveControl(Control control)
    {
      // Skips a control that is no longer a child, so a repeated removal does nothing.
      if (UserControl.Controls.Contains(control))
      {
        UserControl.Controls.Remove(control);
        UserControl.PerformLayout();
      }
    }

    protected override object GetService(Type serviceType)
    {
      // When a frame is set, IOleCommandTarget requests never reach the base: they get the undo
      // manager if it implements the interface, or null otherwise.
      if (typeof(IOleCommandTarget) == serviceType && WindowFrame != null)
      {
        IOleUndoManager undoMgr = WindowFrame.GetOleUndoManager();
        if (undoMgr == null)
          return null;
        return undoMgr as IOleCommandTarget;
      }
      return base.GetService(serviceType);
    }

    public override IWin32Window Window
    {
      get
      {
        return myUserControl;
      }
    }

    internal class ToolWindowPaneRootControl : SafeUserControl
    {
      protected override CreateParams CreateParams
      {
        get
        {
          var res = base.CreateParams;
          
          // Required to make Drag&Drop/Cancel work in VS
          res.ExStyle |= 0x20; // WS_EX_TRANSPARENT
          return res;
        }
      }

      protected override void OnPaintBackground(PaintEventArgs e)
      {
        // Prevent extra background painting, preventing flickering on some machines
      }

      public override bool PreProcessMessage(ref Message msg)
      {
        if (msg.Msg == (int) JetBrains.Interop.WinApi.WindowsMessages.WM_KEYDOWN)
        {
          // Forms */w Key Preview see VS_KEYDESTINATION_CUSTOM in 
          // http://msdn.microsoft.com/en-us/library/envdte80.ivscommandwindowcontroller_members.aspx

          if (msg.WParam == new IntPtr((int)Keys.Escape) || // Escape
              (msg.WParam == new IntPtr((int)Keys.Tab) && ModifierKeys == Keys.Control) || // Ctrl+Tab
              (msg.WParam == new IntPtr((int)Keys.Tab) && ModifierKeys == (Keys.Control | Keys.Shift))) // Ctrl+Shift+Tab
            return false;
        }

        return base.PreProcessMessage(ref msg);
      }
    }
  }
}
