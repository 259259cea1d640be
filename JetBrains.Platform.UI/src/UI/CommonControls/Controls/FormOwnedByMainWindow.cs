/*
 * A form shown as an owned popup of the main window. It stays off the taskbar, centers on its
 * parent, and takes the main window as owner through the owner helper, and also through Owner when
 * that window is a managed Form. At window creation it adds the popup style and uses the main
 * window's handle as parent.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Extension;
using JetBrains.UI.Application;
using JetBrains.Util;

namespace JetBrains.UI.CommonControls.Controls
{
  public class FormOwnedByMainWindow : Form
  {
    [CanBeNull] private readonly IWin32Window myMainWindow;

    public FormOwnedByMainWindow([CanBeNull] IWin32Window mainwin)
    {
      ShowInTaskbar = false;
      StartPosition = FormStartPosition.CenterParent;
      myMainWindow = mainwin;

      WindowUtil.SetOwnerReliable(this, myMainWindow);

      var mainForm = myMainWindow as Form;
      if (mainForm != null)
        Owner = mainForm;
    }

    protected override CreateParams CreateParams
    {
      get
      {
        try
        {
          CreateParams cparams = base.CreateParams;
          if (DesignMode)
            return cparams;

          cparams.Style |= unchecked((int) 0x80000000); // WS_POPUP
          if (myMainWindow != null && myMainWindow.IsValidWindow())
            cparams.Parent = myMainWindow.Handle;

          return cparams;
        }
        catch (Exception e)
        {
          Logger.LogExceptionSilently(e);
          return base.CreateParams;
        }
      }
    }
  }
}
