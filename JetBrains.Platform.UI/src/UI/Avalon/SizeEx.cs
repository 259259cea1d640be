/*
 * Scales a Size per axis by a Vector or uniformly by one number: 100 by 50 times vector (2, 0.5)
 * gives 200 by 25.
 */
using System.Windows;

// ReSharper disable CheckNamespace
namespace JetBrains.UI.Avalon
// ReSharper restore CheckNamespace
{
  public static class SizeEx
  {
    public static Size Mul(this Size size, Vector factor)
    {
      return new Size(size.Width * factor.X, size.Height * factor.Y);
    }

    public static Size Mul(this Size size, double factor)
    {
      return new Size(size.Width * factor, size.Height * factor);
    }
  }
}
