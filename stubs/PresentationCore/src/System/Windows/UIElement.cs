// Stand-in for WPF's System.Windows.UIElement (PresentationCore) on Mono, which has no WPF: only the type, of the WPF
// side of 027's EitherControl, so that EitherControl (the control of an options page, among others) loads; under Mono
// no WPF element is ever made and an EitherControl always holds a Windows Forms control.
namespace System.Windows
{
  /// <summary>
  /// A WPF element that lays out, renders and takes input.
  /// </summary>
  public class UIElement : DependencyObject
  {
  }
}
