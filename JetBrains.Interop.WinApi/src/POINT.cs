using System;
using System.Drawing;
using System.Runtime.InteropServices;

namespace JetBrains.Interop.WinApi
{
  [StructLayout(LayoutKind.Sequential)]
  public struct POINT
  {
    public int x;
    public int y;

    public POINT(int X, int Y)
    {
      x = X;
      y = Y;
    }

    public static implicit operator Point(POINT pt)
    {
      return new Point(pt.x, pt.y);
    }

    public static implicit operator POINT(Point pt)
    {
      return new POINT(pt.X, pt.Y);
    }

    /// <summary>
    /// Unpacks a point from a message lParam as GET_X_LPARAM/GET_Y_LPARAM do: signed low and high words.
    /// </summary>
    public static explicit operator POINT(IntPtr lParam)
    {
      var value = unchecked((int)lParam.ToInt64());
      return new POINT((short)(value & 0xFFFF), (short)((value >> 16) & 0xFFFF));
    }

    /// <summary>
    /// The point packed into an lParam: x in the low word, y in the high word.
    /// </summary>
    public static explicit operator IntPtr(POINT pt)
    {
      return (IntPtr)((pt.y << 16) | (pt.x & 0xFFFF));
    }

    public static bool operator ==(POINT a, POINT b)
    {
      return a.x == b.x && a.y == b.y;
    }

    public static bool operator !=(POINT a, POINT b)
    {
      return !(a == b);
    }

    public override string ToString()
    {
      return new Point(x, y).ToString();
    }
  }
}
