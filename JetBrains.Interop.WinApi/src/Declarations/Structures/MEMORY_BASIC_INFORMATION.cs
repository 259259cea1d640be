using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Declarations.Structures
{
  /// <summary>
  /// A range of pages of the process's address space as VirtualQuery reports it; Protect holds the
  /// PAGE_* protection of the range.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct MEMORY_BASIC_INFORMATION
  {
    public void* BaseAddress;
    public void* AllocationBase;
    public uint AllocationProtect;
    public IntPtr RegionSize;
    public uint State;
    public uint Protect;
    public uint Type;
  }
}
