using System.Windows;
using JetBrains.Annotations;
using JetBrains.CommonControls;
using JetBrains.UI.PopupWindowManager;

namespace JetBrains.UI.Tooltips
{
  /// <summary>
  /// Only Painter is non-null by contract. Layouter and PopupWindowContext may be null, and callers
  /// must handle that.
  /// </summary>
  public interface ITooltipInfo
  {
    [CanBeNull] IPopupLayouter Layouter { get; }
    [NotNull] IWindowlessControl Painter { get; }
    /// <summary>
    /// Specifies what popup window context must be used for the tooltip
    /// </summary>
    [CanBeNull] IPopupWindowContext PopupWindowContext { get; }

    /// <summary>
    /// Checks a hit test for the tool area.
    /// </summary>
    bool HitTestToolArea(Point pt);
  }
}
