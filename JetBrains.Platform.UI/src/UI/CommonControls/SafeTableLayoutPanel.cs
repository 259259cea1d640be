/*
 * A TableLayoutPanel that registers with SafeControlManager when built and reports its disposal
 * after base disposal; GetTopLevel is exposed through ITopLevelOwner.
 */
using JetBrains.CommonControls;

namespace JetBrains.UI.CommonControls
{
  public class SafeTableLayoutPanel : System.Windows.Forms.TableLayoutPanel, ITopLevelOwner
  {
    protected SafeTableLayoutPanel()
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
