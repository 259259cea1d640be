// Stand-in for WPF's System.Windows.FrameworkElement (PresentationFramework) on Mono, which has no WPF: only the type,
// which 004's colour theme manager names in its virtual PrepareFrameworkElement, so that the manager's class loads.
namespace System.Windows
{
  /// <summary>
  /// An element of a WPF visual tree; under Mono none is ever created.
  /// </summary>
  public class FrameworkElement
  {
  }
}
