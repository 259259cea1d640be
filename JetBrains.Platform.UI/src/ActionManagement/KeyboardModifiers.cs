/*
 * Flags enum of keyboard modifiers, where left and right keys have their own bits and Shift,
 * Control and Alt also have side-free bits.
 */
using System;

namespace JetBrains.ActionManagement
{
  [Flags]
  public enum KeyboardModifiers
  {
    None = 0,

    ShiftLeft = 1,
    ShiftRight = 2,
    ControlLeft = 4,
    ControlRight = 8,
    AltLeft = 16, // 0x00000010
    AltRight = 32, // 0x00000020

    Shift = 64, // 0x00000040
    Control = 128, // 0x00000080
    Alt = 256, // 0x00000100

    /// <summary>
    /// ShiftMask = 1|2 = 3, ControlsMask = 4|8 = 12 and AltMask = 16|32 = 48; none of them includes
    /// the side-free Shift, Control or Alt bits.
    /// </summary>
    ShiftMask = ShiftLeft | ShiftRight,
    ControlsMask = ControlLeft | ControlRight,
    AltMask = AltLeft | AltRight,
  }
}
