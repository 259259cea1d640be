using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  // Field order is the native layout.

  [StructLayout(LayoutKind.Sequential)]
  public struct SYSTEM_INFO
  {
    public ProcessorArchitecture wProcessorArchitecture;
    public ushort wReserved;
    public uint dwPageSize;
    public IntPtr lpMinimumApplicationAddress;
    public IntPtr lpMaximumApplicationAddress;
    public UIntPtr dwActiveProcessorMask;
    public uint dwNumberOfProcessors;
    public uint dwProcessorType;
    public uint dwAllocationGranularity;
    public ushort wProcessorLevel;
    public ushort wProcessorRevision;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct MEMORYSTATUSEX
  {
    public uint dwLength;
    public uint dwMemoryLoad;
    public ulong ullTotalPhys;
    public ulong ullAvailPhys;
    public ulong ullTotalPageFile;
    public ulong ullAvailPageFile;
    public ulong ullTotalVirtual;
    public ulong ullAvailVirtual;
    public ulong ullAvailExtendedVirtual;

    /// <summary>
    /// GlobalMemoryStatusEx fails unless dwLength holds the structure size.
    /// </summary>
    public static unsafe MEMORYSTATUSEX NewWithSize()
    {
      return new MEMORYSTATUSEX {dwLength = (uint)sizeof(MEMORYSTATUSEX)};
    }
  }

  /// <summary>
  /// The Unicode (W) process entry of the Toolhelp32 snapshot.
  /// </summary>
  [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
  public unsafe struct PROCESSENTRY32
  {
    public uint dwSize;
    public uint cntUsage;
    public uint th32ProcessID;
    public UIntPtr th32DefaultHeapID;
    public uint th32ModuleID;
    public uint cntThreads;
    public uint th32ParentProcessID;
    public int pcPriClassBase;
    public uint dwFlags;
    /// <summary>
    /// MAX_PATH characters, null-terminated.
    /// </summary>
    public fixed char szExeFile[260];

    /// <summary>
    /// Process32FirstW fails unless dwSize holds the structure size.
    /// </summary>
    public static PROCESSENTRY32 NewWithSize()
    {
      return new PROCESSENTRY32 {dwSize = (uint)sizeof(PROCESSENTRY32)};
    }
  }
}
