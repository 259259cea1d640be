using System;

namespace JetBrains.VsIntegration.Interop.Declarations.TextManager
{
  /// <summary>
  /// Bit flags; BSF_RESERVED covers every bit above the low three, so 4294967288 is 0xFFFFFFF8.
  /// </summary>
  [Flags]
  public enum BUFFERSTATEFLAGS : uint
  {
    BSF_USER_READONLY = 1,
    BSF_FILESYS_READONLY = 2,
    BSF_MODIFIED = 4,
    BSF_SUPPRESS_UI = 8,
    BSF_RESERVED = 4294967288,
    /// <summary>The buffer is locked against edits by the editor itself (a bit of the reserved range).</summary>
    BSF_LOCKED = 0x10,
    /// <summary>The buffer is being loaded from its file (a bit of the reserved range).</summary>
    BSF_INLOAD = 0x20,
  }
}
