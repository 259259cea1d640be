using System;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// The dwDesiredAccess of CreateFileW.
  /// </summary>
  [Flags]
  public enum AccessRights : uint
  {
    FILE_LIST_DIRECTORY = 0x00000001,
    GENERIC_WRITE = 0x40000000,
    GENERIC_READ = 0x80000000,
  }

  /// <summary>
  /// The samDesired of the registry functions. The WOW64 flags pick the 64-bit or the 32-bit view of the registry; Nothing leaves the default view.
  /// </summary>
  [Flags]
  public enum KeyAccessRights : uint
  {
    Nothing = 0,
    KEY_WOW64_64KEY = 0x0100,
    KEY_WOW64_32KEY = 0x0200,
    KEY_WRITE = 0x20006,
    KEY_READ = 0x20019,
  }
}
