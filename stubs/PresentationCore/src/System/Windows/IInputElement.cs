// Stand-in for WPF's System.Windows.IInputElement (PresentationCore) on Mono, which has no WPF: only the type, of a
// local in 004's data rule finder (FindAvalonAndWinFormsDataRules), so that its iterator class loads; under Mono no
// WPF element has the keyboard focus, and the finder takes its Windows Forms branch.
namespace System.Windows
{
  /// <summary>
  /// An element that takes input and raises routed events.
  /// </summary>
  public interface IInputElement
  {
  }
}
