/*
 * Shortcut storage for actions in a scheme: add or remove a shortcut in a scope, drop an action
 * entirely, or list an action's shortcuts as shortcut-scope pairs.
 */
using System.Collections.Generic;
using JetBrains.ActionManagement;
using JetBrains.Util;

namespace JetBrains.UI.ActionSystem.ShortcutManager
{
  public interface ISchemeEntry
  {
    void AddShortcut(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut);
    void RemoveShortcut(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut);
    void RemoveAction(IExecutableAction action);

    IEnumerable<Pair<ActionShortcut, ShortcutScope>> GetShortcuts(IExecutableAction action);
  }
}
