using System;

namespace JetBrains.Interop.WinApi.Declarations.Constants
{
  /// <summary>
  /// The dwShareMode of CreateFileW.
  /// </summary>
  [Flags]
  public enum FileShareFlags : uint
  {
    FILE_SHARE_READ = 0x00000001,
    FILE_SHARE_WRITE = 0x00000002,
    FILE_SHARE_DELETE = 0x00000004,
  }

  /// <summary>
  /// The dwCreationDisposition of CreateFileW.
  /// </summary>
  public enum CreationDisposition : uint
  {
    CREATE_NEW = 1,
    CREATE_ALWAYS = 2,
    OPEN_EXISTING = 3,
    OPEN_ALWAYS = 4,
    TRUNCATE_EXISTING = 5,
  }

  /// <summary>
  /// The dwFlagsAndAttributes of CreateFileW.
  /// </summary>
  [Flags]
  public enum FileFlagsAndAttributes : uint
  {
    FILE_ATTRIBUTE_NORMAL = 0x00000080,
    FILE_FLAG_BACKUP_SEMANTICS = 0x02000000,
    FILE_FLAG_OVERLAPPED = 0x40000000,
  }

  /// <summary>
  /// The Action of a FILE_NOTIFY_INFORMATION record from ReadDirectoryChangesW.
  /// </summary>
  public enum FileNotifyAction
  {
    FILE_ACTION_ADDED = 1,
    FILE_ACTION_REMOVED = 2,
    FILE_ACTION_MODIFIED = 3,
    FILE_ACTION_RENAMED_OLD_NAME = 4,
    FILE_ACTION_RENAMED_NEW_NAME = 5,
  }

  /// <summary>
  /// The info level of GetFileAttributesExW.
  /// </summary>
  public enum GET_FILEEX_INFO_LEVELS
  {
    GetFileExInfoStandard = 0,
  }

  /// <summary>
  /// The process error mode of SetErrorMode.
  /// </summary>
  [Flags]
  public enum Win32ErrorMode : uint
  {
    SEM_FAILCRITICALERRORS = 0x0001,
    SEM_NOOPENFILEERRORBOX = 0x8000,
  }

  /// <summary>
  /// Registry value types.
  /// </summary>
  public enum RegValueType : uint
  {
    REG_SZ = 1,
    REG_DWORD = 4,
  }
}
