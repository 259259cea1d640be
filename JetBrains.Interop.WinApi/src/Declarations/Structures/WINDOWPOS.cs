using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Declarations.Structures
{
  /// <summary>
  /// The new place of a window, the lParam of WM_WINDOWPOSCHANGING and WM_WINDOWPOSCHANGED; flags
  /// holds SWP_* values.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct WINDOWPOS
  {
    public void* hwnd;
    public void* hwndInsertAfter;
    public int x;
    public int y;
    public int cx;
    public int cy;
    public uint flags;
  }
}
