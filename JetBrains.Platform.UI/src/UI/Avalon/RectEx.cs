/*
 * Gives a Rect's midpoint: Left 10, Right 30, Top 0, Bottom 20 yields (20, 10).
 */
using System.Windows;

namespace JetBrains.UI.Avalon
{
  public static class RectEx
  {
    public static Point GetCenter(this Rect rect)
    {
      return new Point(
        (rect.Left + rect.Right) / 2,
        (rect.Top + rect.Bottom) / 2);
    }
  }
}
