/*
 * ActionShortcut holding exactly one KeyboardShortcut. Equality and hash delegate to that chord,
 * and KeyboardShortcuts returns a fresh one-element array on each call, so callers can change the
 * array without affecting this object.
 */
namespace JetBrains.ActionManagement
{
  public class SingleShortcut : ActionShortcut
  {
    KeyboardShortcut myShortcut;

    public KeyboardShortcut Shortcut
    {
      get { return myShortcut; }
    }

    public SingleShortcut(KeyboardShortcut keyboardShortcut)
    {
      myShortcut = keyboardShortcut;
    }

    public override int GetHashCode()
    {
      return myShortcut.GetHashCode();
    }

    public override bool Equals(object obj)
    {
      SingleShortcut shortcut = obj as SingleShortcut;
      return shortcut != null && myShortcut == shortcut.Shortcut;
    }

    public override string ToString()
    {
      return myShortcut.ToString();
    }

    public override KeyboardShortcut[] KeyboardShortcuts
    {
      get { return new[] {myShortcut}; }
    }
  }
}
