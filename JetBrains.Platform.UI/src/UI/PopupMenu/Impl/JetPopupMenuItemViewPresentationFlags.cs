using JetBrains.UI.PopupMenu.Impl;

namespace JetBrains.UI.PopupMenu.Impl
{
  using System;

  /// <summary>
  /// Presentation options for menu item (<see cref="IJetPopupMenuItemView"/>).
  /// They are combined as flags, so several options can be selected at a time
  /// </summary>
  [Flags]
  public enum JetPopupMenuItemViewPresentationFlags
  {
    /// <summary>
    /// No special options.
    /// </summary>
    None = 0,

    /// <summary>
    /// Specifies that item is selected.
    /// </summary>
    IsSelected = 1,

    /// <summary>
    /// Specifies that item must be presented without standard top gap.
    /// </summary>
    ExcludeUpperMargin = 2,

    /// <summary>
    /// Specifies that item is expanded.
    /// </summary>
    IsExpanded = 4
  }
}
