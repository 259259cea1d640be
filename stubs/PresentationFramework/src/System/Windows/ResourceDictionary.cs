// Stand-in for WPF's System.Windows.ResourceDictionary (PresentationFramework) on Mono, which has no WPF:
// only the type, whose name 008's settings files use for their root element and namespace.
namespace System.Windows
{
  /// <summary>
  /// A dictionary of keyed resources, as XAML files hold them.
  /// </summary>
  public class ResourceDictionary
  {
  }
}
