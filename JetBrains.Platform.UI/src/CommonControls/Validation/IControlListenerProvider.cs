/*
 * Factory that reports whether it supports a control and creates a listener for that control.
 */
using System.Windows.Forms;

namespace JetBrains.CommonControls.Validation
{
  public interface IControlListenerProvider
  {
    IControlListener CreateListener(Control control);
    bool IsAvailable(Control control);
  }
}
