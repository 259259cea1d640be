using System.Drawing;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.UI.Tooltips
{
  /// <summary>
  /// The point is in System.Drawing coordinates, unlike ITooltipElement's WPF client point.
  /// </summary>
  public interface ITooltipProvider
  {
    /// <summary>
    /// Returns tooltip info. If no tooltips due to special reason, method returns null.
    /// Actual hover check must be already done.
    /// </summary>
    [CanBeNull]
    ITooltipInfo GetTooltip(
      [NotNull] Lifetime lifetime,
      Point point);
  }
}
