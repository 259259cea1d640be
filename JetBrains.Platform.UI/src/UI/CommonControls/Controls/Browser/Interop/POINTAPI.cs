using System.Runtime.InteropServices;

namespace JetBrains.UI.CommonControls.Controls.Browser.Interop
{
  /// <summary>
  /// The native POINT passed by ref to IDocHostUIHandler.ShowContextMenu: screen coordinates of the
  /// click. Field order must match the native struct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct POINTAPI
  {
    public int x;
    public int y;
  }
}
