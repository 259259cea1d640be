using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi.Interfaces
{
  /// <summary>
  /// The windows of a GUI thread as GetGUIThreadInfo reports them; cbSize must be set before the
  /// call (<see cref="NewWithSize"/>).
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public unsafe struct GUITHREADINFO
  {
    public uint cbSize;
    public uint flags;
    public void* hwndActive;
    public void* hwndFocus;
    public void* hwndCapture;
    public void* hwndMenuOwner;
    public void* hwndMoveSize;
    public void* hwndCaret;
    public RECT rcCaret;

    public static GUITHREADINFO NewWithSize()
    {
      return new GUITHREADINFO {cbSize = (uint) sizeof(GUITHREADINFO)};
    }
  }
}
