/*
 * The paint record that BeginPaint fills and EndPaint takes back, marshalled by reference in
 * sequential field order.
 */
using System;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct PAINTSTRUCT
  {
    public IntPtr hdc;
    public int fErase;
    public RECT rcPaint;
    public int fRestore;
    public int fIncUpdate;
    public fixed byte rgbReserved[32];
  }
}
