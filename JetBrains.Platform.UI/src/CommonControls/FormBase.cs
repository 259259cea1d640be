/*
 * A Windows Forms base form that registers the given main window as its owner when constructed.
 * When not in design mode, it changes two style bits at window creation and parents the native
 * window to the main window's handle.
 */
using System;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Extension;

namespace JetBrains.CommonControls
{
  [Obsolete("Probably, should use FormOwnedByMainWindow.")]
  public class FormBase : Form
  {
    private readonly UI.Application.IMainWindow myMainWindow;

    public FormBase([CanBeNull] UI.Application.IMainWindow mainwin)
    {
      myMainWindow = mainwin;

      UI.Application.WindowUtil.SetOwnerReliable(this, myMainWindow);
    }

    protected override CreateParams CreateParams
    {
      get
      {
        CreateParams cparams = base.CreateParams;
        if (DesignMode)
          return cparams;

        cparams.Style &= ~unchecked((int) 0x40000000);
        cparams.Style |= unchecked((int) 0x80000000);

        // A null main window, or one whose handle is not valid, leaves Parent at its base value,
        // so the form gets no native parent.
        if (myMainWindow != null && ((IWin32Window) myMainWindow).IsValidWindow())
          cparams.Parent = myMainWindow.Handle;

        return cparams;
      }
    }
  }
}
