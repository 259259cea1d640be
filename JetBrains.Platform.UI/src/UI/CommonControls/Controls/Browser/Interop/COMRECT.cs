using System.Runtime.InteropServices;

namespace JetBrains.UI.CommonControls.Controls.Browser.Interop
{
  /// <summary>
  /// The native RECT handed to IDocHostUIHandler.ResizeBorder by pointer (a class, so it marshals as
  /// LPCRECT). Field order must match the native struct.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public class COMRECT
  {
    public int left;
    public int top;
    public int right;
    public int bottom;
  }
}
