/*
 * Manages keyboard shortcut schemes: reports the current scheme and selects or applies a scheme,
 * with applying reporting through a progress indicator. It also adds or removes an action's
 * shortcuts within a scope and lists an action's shortcuts paired with their scopes.
 */
using System.Collections.Generic;
using JetBrains.Application.Progress;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public interface IShortcutManager
  {
    ShortcutScheme CurrentScheme { get; }

    void SelectShortcutScheme(ShortcutScheme scheme);
    void ApplyShortcutScheme(ShortcutScheme scheme, IProgressIndicator progress);

    void AddShortcut(ShortcutScheme scheme, IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut);
    void RemoveShortcut(ShortcutScheme scheme, IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut);
    IList<Pair<ActionShortcut,ShortcutScope>> GetShortcutsWithScopes(IExecutableAction action);
  }
}
