/*
 * Extension helpers that read an action's shortcuts from an IShortcutManager and turn them into
 * display text or WPF input gestures. All shortcut data comes from GetShortcutsWithScopes:
 * GetShortcuts keeps only the shortcuts from its pairs, GetShortcutString formats the first of
 * those, and GetInputGestures converts single-keystroke entries into KeyGestures.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Input;

using JetBrains.ActionManagement;
using JetBrains.UI.ActionSystem.ActionManager;
using JetBrains.Util;
using JetBrains.Annotations;
using JetBrains.DataFlow;
using JetBrains.Threading;

namespace JetBrains.UI.ActionSystem.ActionManager {
  public static class ShortcutManagerEx {
    [NotNull]
    public static string GetShortcutString([NotNull] this IShortcutManager shortcutManager, [NotNull] IUpdatableAction action) {
      if (shortcutManager == null) throw new ArgumentNullException("shortcutManager");
      if (action == null) throw new ArgumentNullException("action");
      var exeAct = action as IExecutableAction;
      // Returns an empty string for actions that cannot be executed or have no shortcuts; only the
      // first shortcut is shown.
      if (exeAct == null) return "";
      var ls = shortcutManager.GetShortcuts(exeAct);
      if (ls == null || ls.Count == 0) return "";
      return ShortcutUtil.GetBindingsString(ls[0]);
    }

    [NotNull]
    public static IList<ActionShortcut> GetShortcuts([NotNull] this IShortcutManager shortcutManager, [NotNull] IExecutableAction action) {
      // Takes the shortcut (First) from each pair and drops its scope, keeping the source order;
      // duplicates are not merged.
      return shortcutManager.GetShortcutsWithScopes(action).Select(pair => pair.First).ToList();
    }

    [NotNull]
    public static InputGestureCollection GetInputGestures([NotNull] this IShortcutManager thіs, [NotNull] IExecutableAction action) {
      if (thіs == null) throw new ArgumentNullException("thіs");
      if (action == null) throw new ArgumentNullException("action");
      // SelectNotNull discards entries for which the lambda returns null, so skipped chords leave
      // no gaps in the list.
      List<KeyGesture> ls = thіs.GetShortcutsWithScopes(action).SelectNotNull(pair => {
        ActionShortcut sh = pair.First;
        // Chorded shortcuts of more than one keystroke are skipped, since a KeyGesture holds only
        // one key.
        if (!sh.KeyboardShortcuts.IsSingle()) return null;
        var ks = sh.KeyboardShortcuts.Single();
        ModifierKeys mod = ModifierKeys.None;
        // Each mask is tested for any set bit, so Ctrl+Shift yields Control | Shift; modifier bits
        // outside the three masks are dropped.
        if ((ks.Modifiers & KeyboardModifiers.AltMask) != 0) mod |= ModifierKeys.Alt;
        if ((ks.Modifiers & KeyboardModifiers.ControlsMask) != 0) mod |= ModifierKeys.Control;
        if ((ks.Modifiers & KeyboardModifiers.ShiftMask) != 0) mod |= ModifierKeys.Shift;
        // Assumes the key values match the WPF Key enumeration.
        return new KeyGesture((System.Windows.Input.Key)ks.Key, mod, sh.ToString());
      }).ToList();
      // May be an empty collection when the action has no single-keystroke shortcut.
      return new InputGestureCollection(ls);
    }
  }
}
