// Stand-in for WPF's System.Windows.Input.KeyboardDevice (PresentationCore) on Mono, which has no WPF: FocusedElement,
// which 004's data rule finder (FindAvalonAndWinFormsDataRules) reads.
namespace System.Windows.Input
{
  /// <summary>
  /// The keyboard, as WPF sees it.
  /// </summary>
  public class KeyboardDevice
  {
    /// <summary>
    /// The WPF element with the keyboard focus; under Mono there are no WPF elements, so none.
    /// </summary>
    public IInputElement FocusedElement
    {
      get { return null; }
    }
  }
}
