// Stand-in for WPF's System.Windows.Thickness (PresentationFramework) on Mono, which has no WPF: the constructor
// 004's WinForms option helpers call for their static indent, so that the helpers' class loads.
namespace System.Windows
{
  /// <summary>
  /// The widths of a frame's four sides.
  /// </summary>
  public struct Thickness
  {
    public Thickness(double left, double top, double right, double bottom)
    {
    }
  }
}
