using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  // The structures a hook receives in its lParam; field order is the native layout.

  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct MSG
  {
    /// <summary>
    /// hwnd is a raw pointer, so the struct is pointer-sized per process bitness.
    /// </summary>
    public void* hwnd;
    public uint message;
    public IntPtr wParam;
    public IntPtr lParam;
    public uint time;
    public POINT pt;
  }

  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct CWPSTRUCT
  {
    /// <summary>
    /// lParam comes first, unlike MSG, because the native struct has that order.
    /// </summary>
    public IntPtr lParam;
    public IntPtr wParam;
    public uint message;
    public void* hwnd;
  }

  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct CWPRETSTRUCT
  {
    public IntPtr lResult;
    public IntPtr lParam;
    public IntPtr wParam;
    public uint message;
    public void* hwnd;
  }

  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct MOUSEHOOKSTRUCT
  {
    public POINT pt;
    public void* hwnd;
    public uint wHitTestCode;
    /// <summary>
    /// UIntPtr keeps the field pointer-sized in both 32-bit and 64-bit processes.
    /// </summary>
    public UIntPtr dwExtraInfo;
  }

  [StructLayout(LayoutKind.Sequential)]
  public struct MSLLHOOKSTRUCT
  {
    public POINT pt;
    public uint mouseData;
    public uint flags;
    public uint time;
    public UIntPtr dwExtraInfo;
  }
}
