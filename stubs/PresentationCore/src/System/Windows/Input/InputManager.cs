// Stand-in for WPF's System.Windows.Input.InputManager (PresentationCore) on Mono, which has no WPF: Current and
// PrimaryKeyboardDevice, which 004's data rule finder (FindAvalonAndWinFormsDataRules) reads for the focused element.
namespace System.Windows.Input
{
  /// <summary>
  /// The input devices of the thread.
  /// </summary>
  public sealed class InputManager
  {
    [ThreadStatic] private static InputManager ourCurrent;

    private readonly KeyboardDevice myPrimaryKeyboardDevice = new KeyboardDevice();

    /// <summary>
    /// The input manager of the calling thread, made on first use.
    /// </summary>
    public static InputManager Current
    {
      get { return ourCurrent ?? (ourCurrent = new InputManager()); }
    }

    public KeyboardDevice PrimaryKeyboardDevice
    {
      get { return myPrimaryKeyboardDevice; }
    }
  }
}
