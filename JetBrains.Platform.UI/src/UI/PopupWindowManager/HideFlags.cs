/*
 * Bit flags for the reasons a popup may hide, passed to ITooltipManager.Show. Each named reason is
 * one bit.
 */
using System;

namespace JetBrains.UI.PopupWindowManager
{
  [Flags]
  public enum HideFlags : uint
  {
    None = 0,
    Scrolling = 1 << 0,
    Escape = 1 << 1,
    AnyOtherAction = 1 << 2,
    SelectionChanged = 1 << 3,
    FocusLoss = 1 << 4,
    Deactivated = 1 << 5,
    /// <summary>
    /// Sets every bit of the uint, including bits that have no name yet.
    /// </summary>
    All = uint.MaxValue
  }
}
