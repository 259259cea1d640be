// Stand-in for WPF's System.Windows.Media.ImageSource (PresentationCore) on Mono, which has no WPF:
// only the type, so that 008's settings layers, which keep an icon property of it, load.
namespace System.Windows.Media
{
  /// <summary>
  /// An image to draw; nothing under Mono makes one.
  /// </summary>
  public abstract class ImageSource
  {
  }
}
