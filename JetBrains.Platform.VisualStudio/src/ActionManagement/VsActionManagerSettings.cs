/*
 * Settings schema for the shortcut data. A root key under HousekeepingSettings flags each action
 * ID that has shortcuts. Two keys indexed beneath it hold, per action ID, the set of conflicting
 * shortcuts and, per keyboard shortcut, a cached set of VS commands. Each indexed bool entry marks
 * membership in a set, which is how the upgrader fills them.
 */
using JetBrains.ActionManagement;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;

namespace JetBrains.VsIntegration.ActionManagement
{
  [SettingsKey(typeof (HousekeepingSettings), "VS shortcuts, conflicts etc")]
  public class VsActionManagerSettings
  {
    /// <summary>
    /// Indexed by action ID; a true value marks an action that has shortcuts set.
    /// </summary>
    [SettingsIndexedEntry("Actions with shortcuts set")]
    public IIndexedEntry<string, bool> ActionsWithShortcuts;
  }

  [SettingsIndexedKey(typeof (VsActionManagerSettings), "Shortcuts conflicts for actions with set shortcuts", typeof (string))]
  public class ConflictingActionsSettings
  {
    /// <summary>
    /// Set of shortcuts per action ID, with each shortcut stored as a key mapped to true.
    /// </summary>
    [SettingsIndexedEntry("Conflicting shortcuts")]
    public IIndexedEntry<ActionShortcut, bool> Shortcuts;
  }

  [SettingsIndexedKey(typeof (VsActionManagerSettings), "Cached map of KeyboardShortcut to VS command", typeof (KeyboardShortcut))]
  public class KeyboardShortcutToVsCommandSettings
  {
    /// <summary>
    /// Set of VS commands, each carrying a command and a scoped shortcut, cached per keyboard
    /// shortcut.
    /// </summary>
    [SettingsIndexedEntry("Conflicting shortcuts")]
    public IIndexedEntry<VsCommand, bool> Commands;
  }
  
}
