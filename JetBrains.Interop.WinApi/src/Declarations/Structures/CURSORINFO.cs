using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Declarations.Structures
{
  /// <summary>
  /// The global cursor as GetCursorInfo reports it; cbSize must be set before the call (<see cref="NewWithSize"/>).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct CURSORINFO
  {
    public uint cbSize;
    public uint flags;
    public System.IntPtr hCursor;
    public POINT ptScreenPos;

    public static unsafe CURSORINFO NewWithSize()
    {
      return new CURSORINFO {cbSize = (uint) sizeof(CURSORINFO)};
    }
  }
}
