/*
 * Describes the service that creates and registers action bars, context menus and menus for action
 * groups. It also exposes the action, shortcut, threading and themed-icon managers those bars
 * depend on.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.Threading;
using JetBrains.UI.Icons;
using JetBrains.Util;

namespace JetBrains.ActionManagement
{
  public interface IActionBarManager
  {
    [NotNull]
    IActionManager ActionManager { get; }

    [NotNull]
    IShortcutManager ShortcutManager { get; }

    [NotNull]
    IThreading Threading { get; }

    [NotNull]
    IThemedIconManager ThemedIconManager { get; }

    void AutoUpdateActionBar([NotNull] IActionBar actionBar);

    /// <summary>
    /// Each factory takes a delegate that yields data rules rather than a fixed list of rules;
    /// autoUpdate is the same flag that RegisterActionBar accepts.
    /// </summary>
    [NotNull]
    IActionBar CreateActionBar([NotNull] IActionGroup actionGroup, bool autoUpdate,
      [NotNull] Func<IEnumerable<IDataRule>> FGetDataRules);

    [NotNull]
    IActionContextMenu CreateActionContextMenu([NotNull] IActionGroup actionGroup,
      [NotNull] Func<IEnumerable<IDataRule>> FGetDataRules);

    [NotNull]
    IActionMenu CreateActionMenu([NotNull] IActionGroup actionGroup, [NotNull] Func<IEnumerable<IDataRule>> FGetDataRules);

    void DestroyActionBar([NotNull] IActionBar actionBar);
    /// <summary>
    /// Takes a whole action group, where DestroyActionBar takes a single bar.
    /// </summary>
    void DestroyActionBars([NotNull] IActionGroup actiongroup);
    void RegisterActionBar([NotNull] IActionBar actionBar, bool autoUpdate);
  }
}
