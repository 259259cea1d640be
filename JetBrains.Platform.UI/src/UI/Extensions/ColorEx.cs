/*
 * Wraps a System.Drawing color in a new SolidBrush the caller disposes.
 */
using System.Drawing;

namespace JetBrains.UI.Extensions
{
  public static class ColorEx
  {
    public static SolidBrush ToBrush(this Color color)
    {
      return new SolidBrush(color);
    }
  }
}
