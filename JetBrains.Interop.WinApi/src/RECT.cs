/*
 * A Win32 rectangle kept as four edges, converted implicitly to and from System.Drawing.Rectangle
 * and explicitly to a WPF Rect, which takes a width and height instead.
 */
using System.Drawing;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  /// <summary>
  /// Right and bottom are exclusive, as in Win32.
  /// </summary>
  [StructLayout(LayoutKind.Sequential)]
  public struct RECT
  {
    public int left;
    public int top;
    public int right;
    public int bottom;

    public RECT(int Left, int Top, int Right, int Bottom)
    {
      left = Left;
      top = Top;
      right = Right;
      bottom = Bottom;
    }

    public RECT(Rectangle rc)
      : this(rc.Left, rc.Top, rc.Right, rc.Bottom)
    {
    }

    public static explicit operator System.Windows.Rect(RECT rc)
    {
      // The size is the difference of the edges: left 10 and right 30 give a width of 20.
      return new System.Windows.Rect(rc.left, rc.top, rc.right - rc.left, rc.bottom - rc.top);
    }

    public static implicit operator Rectangle(RECT rc)
    {
      return Rectangle.FromLTRB(rc.left, rc.top, rc.right, rc.bottom);
    }

    public static implicit operator RECT(Rectangle rc)
    {
      return new RECT(rc.Left, rc.Top, rc.Right, rc.Bottom);
    }

    public override string ToString()
    {
      // The text comes from the Rectangle conversion, so it shows X, Y, Width and Height rather
      // than the four edges.
      return ((Rectangle)this).ToString();
    }
  }
}
