using System;

namespace JetBrains.UI.PopupMenu
{
  /// <summary>
  /// Menu item state bitmask.
  /// </summary>
  [Flags]
  public enum MenuItemStyle
  {
    /// <summary>
    /// Each value is a distinct bit, so styles combine, e.g. Separator | GroupHeader is 6.
    /// </summary>
    None = 0,
    Enabled = 1,
    Separator = 2,
    GroupHeader = 4,
    CanExpand = 8 // set this flat if corresponding group has sub items
  }
}
