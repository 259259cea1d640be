/*
 * Base panel that registers each instance with SafeControlManager when it is constructed, reports
 * to it after base disposal, and exposes GetTopLevel through ITopLevelOwner.
 */
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Util;

namespace JetBrains.UI.CommonControls
{
    public abstract class SafeFlowLayoutPanel : FlowLayoutPanel, ITopLevelOwner
    {
        protected SafeFlowLayoutPanel()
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
