/*
 * Receives focus-change notifications from FocusManager; the callback carries a threading Guard
 * attribute.
 */
using JetBrains.Threading;

namespace JetBrains.CommonControls
{
  public interface IFocusListener
  {
    [Guard(Rgc.Invalid)]
    void OnFocusChanged(object sender, FocusManager.FocusChangedEventArgs e);
  }
}
