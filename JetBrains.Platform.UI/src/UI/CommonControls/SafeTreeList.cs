/*
 * Tree list base that registers itself with SafeControlManager when constructed, reports disposal
 * to it after the base disposal finishes, and exposes the base GetTopLevel through ITopLevelOwner.
 */
using System.Diagnostics.CodeAnalysis;
using DevExpress.XtraTreeList;
using JetBrains.Application;

namespace JetBrains.UI.CommonControls
{
  public abstract class SafeTreeList : TreeList, ITopLevelOwner
  {
    [SuppressMessage("Microsoft.Usage", "CA2214:DoNotCallOverridableMethodsInConstructors")]
    protected SafeTreeList()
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
      return base.GetTopLevel();
    }
  }
}
