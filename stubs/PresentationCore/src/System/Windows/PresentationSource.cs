// Stand-in for WPF's System.Windows.PresentationSource (PresentationCore) on Mono, which has no WPF:
// FromDependencyObject, which 004's data rule finder (FindAvalonAndWinFormsDataRules) calls for the focused element.
namespace System.Windows
{
  /// <summary>
  /// The source (window) that presents a WPF visual tree.
  /// </summary>
  public abstract class PresentationSource
  {
    /// <summary>
    /// The source presenting the object, or null; under Mono no WPF content is presented, so always null.
    /// </summary>
    public static PresentationSource FromDependencyObject(DependencyObject dependencyObject)
    {
      return null;
    }
  }
}
