// Stand-in for WPF's System.Windows.GridLengthConverter (PresentationFramework) on Mono, which has no WPF: the type and
// the constructor that 004's AvalonEx calls for its static converter, so that AvalonEx (the icon cache's Freezed) loads.
namespace System.Windows
{
  /// <summary>
  /// Converts grid lengths from and to text; nothing under Mono converts with it.
  /// </summary>
  public class GridLengthConverter
  {
  }
}
