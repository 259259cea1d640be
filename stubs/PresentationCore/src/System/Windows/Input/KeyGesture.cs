// Stand-in for WPF's System.Windows.Input.KeyGesture (PresentationCore) on Mono, which has no WPF:
// only the type, so that 004's shortcut helpers (ShortcutManagerEx), whose lambda cache names it, load.
namespace System.Windows.Input
{
  /// <summary>
  /// A key with modifiers bound to a command; nothing under Mono makes one.
  /// </summary>
  public class KeyGesture
  {
  }
}
