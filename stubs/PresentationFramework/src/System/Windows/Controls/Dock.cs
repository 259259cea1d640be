// Stand-in for WPF's System.Windows.Controls.Dock (PresentationFramework) on Mono, which has no WPF: the sides 027's
// Rects.Dock overloads for WPF rectangles take, so that the runtime can tell those overloads from the WinForms ones
// the WinForms renderers call.
namespace System.Windows.Controls
{
  /// <summary>
  /// The side of a space an element is docked to.
  /// </summary>
  public enum Dock
  {
    Left,
    Top,
    Right,
    Bottom
  }
}
