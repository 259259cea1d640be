using JetBrains.UI.PopupMenu.Impl;

namespace JetBrains.UI.PopupMenu.Impl
{
  /// <summary>
  /// Type of the hit for <see cref="IJetPopupMenuItemView.HitTest"/> method.
  /// </summary>
  public enum JetPopupMenuItemViewHitTestResult
  {
    /// <summary>
    /// Values run from 0 for Above to 3 for ActiveTailGlyph, in declaration order.
    /// </summary>
    Above,
    Below,
    Bulk,
    ActiveTailGlyph
  }
}
