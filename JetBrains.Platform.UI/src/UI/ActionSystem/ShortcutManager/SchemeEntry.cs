using System.Collections.Generic;
using JetBrains.ActionManagement;
using JetBrains.Util;

namespace JetBrains.UI.ActionSystem.ShortcutManager
{
  /// <summary>
  /// The shortcuts of one scheme: each action with the shortcuts bound to it, each paired with the
  /// scope it is bound in.
  /// </summary>
  public class SchemeEntry : ISchemeEntry
  {
    private readonly OneToListMap<IExecutableAction, Pair<ActionShortcut, ShortcutScope>> myShortcuts = new OneToListMap<IExecutableAction, Pair<ActionShortcut, ShortcutScope>>();

    public SchemeEntry(ShortcutScheme scheme)
    {
      Scheme = scheme;
    }

    public ShortcutScheme Scheme { get; private set; }

    public void AddShortcut(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
      myShortcuts.AddValue(action, Pair.Of(shortcut, scope));
    }

    public void RemoveShortcut(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
      myShortcuts.RemoveValue(action, Pair.Of(shortcut, scope));
    }

    public void RemoveAction(IExecutableAction action)
    {
      myShortcuts.RemoveKey(action);
    }

    public IEnumerable<Pair<ActionShortcut, ShortcutScope>> GetShortcuts(IExecutableAction action)
    {
      return myShortcuts[action];
    }
  }
}
