// Stand-in for WPF's System.Windows.Media.Imaging.BitmapSource (PresentationCore) on Mono, which has no WPF:
// only the type, so that 004's icon cache method that rasterizes an icon for GDI+ (a local of it) compiles when
// the WinForms trees and lists ask for an icon's bitmap.
namespace System.Windows.Media.Imaging
{
  /// <summary>
  /// A bitmap image; nothing under Mono makes one.
  /// </summary>
  public abstract class BitmapSource : ImageSource
  {
  }
}
