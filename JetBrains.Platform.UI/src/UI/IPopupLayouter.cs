/*
 * Gives an observable layout result and drawing Size for a popup; IValidator exposes one as its
 * Layouter.
 */
using System.Drawing;
using System.Windows.Threading;
using JetBrains.CommonControls;
using JetBrains.DataFlow;
using JetBrains.UI.Avalon;
using JetBrains.UI.Avalon.Tooltips;

namespace JetBrains.UI
{
  public interface IPopupLayouter
  {
    IProperty<LayoutResult> Layout { get; }
    IProperty<Size> Size { get; }
  }
}
