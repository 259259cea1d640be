using System;

namespace JetBrains.UI.CrossFramework
{
  /// <summary>
  /// The keys and mouse buttons held down with a mouse event, as the MK_ flags of the window
  /// messages (winuser.h).
  /// </summary>
  [Flags]
  public enum KeyStateMasks
  {
    MK_LBUTTON = 0x0001,
    MK_RBUTTON = 0x0002,
    MK_SHIFT = 0x0004,
    MK_CONTROL = 0x0008,
    MK_MBUTTON = 0x0010,
  }
}
