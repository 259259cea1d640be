/*
 * Popup menu view for go-to-by-name searches. It publishes the quick-search box's current text and
 * selection as a data rule and can seed that box from initial search data. While the menu is open,
 * it lets the keyboard shortcuts of the listed go-to actions run those actions from the search
 * box. The constructor builds a map from shortcut string to action once. A PreviewKeyDown handler,
 * attached for the menu's lifetime, looks each key up in that map and hands the matching action to
 * the threading service.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.UI.ActionSystem.ActionManager;
using JetBrains.UI.Application;
using JetBrains.UI.Controls.GotoByName;
using JetBrains.UI.PopupMenu.Impl;
using JetBrains.UI.Tooltips;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Theming;
using JetBrains.Util;

namespace JetBrains.UI.GotoByName
{
  public class GotoByNameMenuView : JetPopupMenuView, IDataRuleProvider
  {

    /// <summary>
    /// Action ids resolved when the shortcut map is built; an id that doesn't resolve to an
    /// executable action is skipped.
    /// </summary>
    private static readonly string[] ourAvailableActions =
      new[] {"GotoType", "GotoFile", "GotoSymbol", "GotoFileMember"};

    private readonly IActionManager myActionManager;
    private readonly IThreading myThreading;

    private readonly IList<IDataRule> myDataRules;
    /// <summary>
    /// Maps a shortcut binding string to the action it runs; built once in the constructor, so
    /// shortcuts changed while the menu is open are not seen.
    /// </summary>
    private readonly Dictionary<string, IExecutableAction> myAvailableActionShortcuts;

    public GotoByNameMenuView([NotNull] LifetimeDefinition lifetimeDefinition, [NotNull] JetPopupMenuDoc document,
      [CanBeNull] ITooltipManager tooltipman, [CanBeNull] ISettingsStore settings,
      [CanBeNull] IWin32Window ownerwin, [CanBeNull] WindowsMessageHookManager windowsMessageHookManager,
      GotoByNameDataConstants.SearchTextData initialSearchTextData, IActionManager actionManager, IShortcutManager shortcutManager,
      IThreading threading, ITheming theming)
      : base(lifetimeDefinition, document, tooltipman, settings, ownerwin, windowsMessageHookManager, theming)
    {
      myActionManager = actionManager;
      myThreading = threading;

      // The lambda reads the edit box when the rule is evaluated, so it reports the current text
      // and selection rather than the initial data.
      myDataRules = DataRules
        .AddRule("GotoByNameSearchText",
                 GotoByNameDataConstants.CurrentSearchText,
                 ctx =>
                 new GotoByNameDataConstants.SearchTextData(Title.QuickSearchEditbox.Text,
                                                            TextRange.FromLength(Title.QuickSearchEditbox.SelectionStart,
                                                                                 Title.QuickSearchEditbox.SelectionLength)));

      if (initialSearchTextData != null)
      {
        if (initialSearchTextData.Text != null)
        {
          // Both the edit box and the document's quick-search input get the text, so the shown
          // text and the filtering start out equal.
          Title.QuickSearchEditbox.Text = initialSearchTextData.Text;
          Document.QuickSearch.InputString.Value = initialSearchTextData.Text;
        }
        // The selection is applied even when no initial text is given, against whatever text the
        // box already holds.
        if (initialSearchTextData.Selection != null)
        {
          Title.QuickSearchEditbox.SelectionStart = initialSearchTextData.Selection.Value.StartOffset;
          Title.QuickSearchEditbox.SelectionLength = initialSearchTextData.Selection.Value.Length;
        }
      }

      myAvailableActionShortcuts = GetEnabledActionShortcutStrings(actionManager, shortcutManager);
      // Attached and detached as a bracket on the lifetime, so the handler is removed when the
      // menu's lifetime ends.
      lifetimeDefinition.Lifetime.AddBracket(() => Title.QuickSearchEditbox.PreviewKeyDown += QuickSearchKeyDown,
                                             () => Title.QuickSearchEditbox.PreviewKeyDown -= QuickSearchKeyDown);
    }

    private void QuickSearchKeyDown(object sender, PreviewKeyDownEventArgs e)
    {
      Logger.Catch(() =>
        {
          IExecutableAction action;
          // The pressed key becomes a single-key shortcut in the same binding string format used
          // as map keys; keys not in the map are ignored.
          if (!myAvailableActionShortcuts.TryGetValue(
            ShortcutUtil.GetBindingsString(new SingleShortcut(new KeyboardShortcut(e.KeyData))), out action))
            return;

          // The action is not run inside the key handler but passed to ExecuteOrQueue under an id
          // built from the action id, with a null data context.
          myThreading.ExecuteOrQueue("GotoByNameMenu.SwitchByKeyboard." + action.Id,
                                     () => myActionManager.ExecuteActionIfAvailable(action, null));
        });
    }

    [NotNull]
    private static Dictionary<string, IExecutableAction> GetEnabledActionShortcutStrings([NotNull] IActionManager actionman, IShortcutManager shortcutManager)
    {
      var availableActions = ourAvailableActions
        .SelectNotNull(x => actionman.TryGetAction(x) as IExecutableAction)
        .ToList();

      // Each action contributes one entry per shortcut; Distinct on the shortcut string leaves one
      // action per shortcut, so ToDictionary gets unique keys.
      return availableActions
        .SelectMany(
          action => shortcutManager.GetShortcuts(action)
            .Select(ShortcutUtil.GetBindingsString)
            .Select(shortcut => new {Action = action, Shortcut = shortcut}))
        .Distinct(tuple => tuple.Shortcut)
        .ToDictionary(tuple => tuple.Shortcut, tuple => tuple.Action);
    }

    public IEnumerable<IDataRule> GetDataRules()
    {
      return myDataRules;
    }
  }
}
