using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Declarations.Structures
{
  /// <summary>
  /// A FILETIME: 100-nanosecond intervals since 1601-01-01 UTC, in two halves.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct FILE_TIME
  {
    public uint dwLowDateTime;
    public uint dwHighDateTime;

    public FILE_TIME(long fileTime)
    {
      dwLowDateTime = unchecked((uint)fileTime);
      dwHighDateTime = unchecked((uint)(fileTime >> 32));
    }
  }

  /// <summary>
  /// The GetFileExInfoStandard result of GetFileAttributesExW, with each FILETIME spelled out as its two halves.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct WIN32_FILE_ATTRIBUTE_DATA
  {
    public uint dwFileAttributes;
    public uint ftCreationTimeLow;
    public uint ftCreationTimeHigh;
    public uint ftLastAccessTimeLow;
    public uint ftLastAccessTimeHigh;
    public uint ftLastWriteTimeLow;
    public uint ftLastWriteTimeHigh;
    public uint nFileSizeHigh;
    public uint nFileSizeLow;
  }

  /// <summary>
  /// A class, so FindFirstFileW and FindNextFileW fill the same instance in place.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public class WIN32_FIND_DATA
  {
    public uint dwFileAttributes;
    public FILE_TIME ftCreationTime;
    public FILE_TIME ftLastAccessTime;
    public FILE_TIME ftLastWriteTime;
    public uint nFileSizeHigh;
    public uint nFileSizeLow;
    public uint dwReserved0;
    public uint dwReserved1;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
    public string cFileName;
    [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 14)]
    public string cAlternateFileName;
  }
}
