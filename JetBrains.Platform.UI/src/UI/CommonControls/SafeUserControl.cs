/*
 * Base user control that registers itself with SafeControlManager when constructed, reports its
 * disposal once base disposal has run, and exposes GetTopLevel through ITopLevelOwner.
 */
using System.Windows.Forms;

namespace JetBrains.UI.CommonControls
{
  public abstract class SafeUserControl : UserControl, ITopLevelOwner
  {
    protected SafeUserControl()
    {
      SafeControlManager.Register(this);
    }

    protected override void Dispose(bool disposing)
    {
      base.Dispose(disposing);
      SafeControlManager.ControlDisposed(this, disposing);
    }

    bool ITopLevelOwner.GetTopLevel()
    {
      return GetTopLevel();
    }
  }
}
