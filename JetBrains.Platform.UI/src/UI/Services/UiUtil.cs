/*
 * Gives a form shared window settings: a control box, the product icon if a platform instance
 * exists and otherwise the system application icon, no taskbar button, and centring on its parent.
 */
using System.Drawing;
using System.Windows.Forms;
using JetBrains.Application;

namespace JetBrains.UI.Services
{
  public static class UiUtil
  {
    public static void InitializeForm(Form form)
    {
      form.ControlBox = true;
      form.Icon = PlatformObsoleteStatics.HasInstance ? PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>().ProductIcon : SystemIcons.Application;
      form.ShowInTaskbar = false;
      form.StartPosition = FormStartPosition.CenterParent;
    }
  }
}
