/*
 * Keeps a stored map from keyboard shortcuts to Visual Studio commands, built from the DTE command
 * list, and tracks product actions whose shortcuts clash with those commands. The VsCommands
 * property creates the settings accessor lazily and fills it through CollectShortcuts when the
 * store holds nothing. Conflicting actions are kept in two places that must stay in step: an
 * in-memory dictionary of attached ConflictingShortcutActionHandler instances, and the
 * ConflictingActionsSettings store keyed by action id. Entries read from the store at construction
 * wait in a pending map until ApplyPendingConflicts can resolve their ids to actions.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using EnvDTE;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Store;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.Application.Progress;
using JetBrains.Util;
using JetBrains.VsIntegration.Application;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.ActionManagement
{
  internal sealed class VsShortcutConflictsManager
  {
    private readonly Lifetime myLifetime;
    private readonly VsActionManager myActionManager;
    private readonly VsShortcutManager myShortcutManager;
    private readonly VsBindingsConverter myBindingsConverter;
    private readonly DTE myDte;
    private readonly UITaskExecutor myUiTaskExecutor;
    private readonly IVsCmdNameMapping myVsCmdNameMapping;
    private readonly IMainWindow myMainWindow;
    private readonly IApplicationDescriptor myApplicationDescriptor;

    private readonly ISettingsStore myShortcutsSettingsStore;
    private readonly DataContexts myDataContexts;

    private OneToSetSettingAccessor<KeyboardShortcutToVsCommandSettings, KeyboardShortcut, VsCommand> myVsCommands;
    /// <summary>
    /// Stored conflicts keyed by action id that have not yet been turned into handlers; filled once
    /// in the constructor and drained by ApplyPendingConflicts.
    /// </summary>
    private readonly OneToSetMap<string, ActionShortcut> myPendingConflictingActions = new OneToSetMap<string, ActionShortcut>();
    /// <summary>
    /// Holds one handler per action; the same handler is reused when more shortcuts are added for
    /// that action.
    /// </summary>
    private readonly Dictionary<IExecutableAction, ConflictingShortcutActionHandler> myConflictingActions = new Dictionary<IExecutableAction, ConflictingShortcutActionHandler>();

    public VsShortcutConflictsManager(Lifetime lifetime,
      VsActionManager actionManager, VsShortcutManager shortcutManager,
      VsBindingsConverter bindingsConverter, DTE dte, UITaskExecutor uiTaskExecutor, IVsCmdNameMapping vsCmdNameMapping,
      IMainWindow mainWindow, IApplicationDescriptor applicationDescriptor,
      VsActionManagerSettingsStorage shortcutsSettingsStorage, DataContexts dataContexts)
    {
      myLifetime = lifetime;
      myActionManager = actionManager;
      myShortcutManager = shortcutManager;
      myBindingsConverter = bindingsConverter;
      myDte = dte;
      myUiTaskExecutor = uiTaskExecutor;
      myVsCmdNameMapping = vsCmdNameMapping;
      myMainWindow = mainWindow;
      myApplicationDescriptor = applicationDescriptor;
      myShortcutsSettingsStore = shortcutsSettingsStorage.SettingsStore;
      myDataContexts = dataContexts;

      myConflictingActions.Clear();

      // Only ids and shortcuts are read here. The actions themselves are resolved later through
      // the action manager in ApplyPendingConflicts.
      var settingsAccessor = OneToSetSettingAccessor<ConflictingActionsSettings, string, ActionShortcut>.Create(myShortcutsSettingsStore, dataContexts.Empty, settings => settings.Shortcuts);
      foreach (var actionId in settingsAccessor.GetIndicesWithValues())
        foreach (var actionShortcut in settingsAccessor.GetValues(actionId))
          myPendingConflictingActions.Add(actionId, actionShortcut);
    }

    public OneToSetSettingAccessor<KeyboardShortcutToVsCommandSettings, KeyboardShortcut, VsCommand> VsCommands
    {
      get
      {
        if (myVsCommands == null)
        {
          myVsCommands = OneToSetSettingAccessor<KeyboardShortcutToVsCommandSettings, KeyboardShortcut, VsCommand>.Create(myShortcutsSettingsStore, myDataContexts.Empty, settings => settings.Commands);
          // When the store already has entries, they are reused and DTE is not queried. Because
          // myVsCommands is set just above, CollectShortcuts clears and refills this same accessor
          // rather than creating another.
          if (CollectionUtil.IsEmpty(myVsCommands.GetIndicesWithValues()))
            CollectShortcuts(NullProgressIndicator.Instance);
        }
        return myVsCommands;
      }
    }

    private IEnumerable<VsCommand> GetCachedCommandsByShortcut(KeyboardShortcut keyboardShortcut)
    {
      // ToList takes a snapshot, so callers enumerate a fixed copy and not the live settings
      // values.
      return VsCommands.GetValues(keyboardShortcut).ToList();
    }

    public bool IsShortcutBoundInScope(KeyboardShortcut keyboardShortcut, string scope, [NotNull] CommandID commandid)
    {
      if (commandid == null)
        throw new ArgumentNullException("commandid");

      // Both the scope string and the command id must match exactly; a binding in another scope
      // does not count.
      return GetCachedCommandsByShortcut(keyboardShortcut).Any(command => command.Shortcut.Scope == scope && commandid.Equals(command.CommandID));
    }

    public bool IsShortcutBoundInScope(KeyboardShortcut keyboardShortcut, string scope)
    {
      return GetCachedCommandsByShortcut(keyboardShortcut).Any(command => command.Shortcut.Scope == scope);
    }

    private void AddVsCommand([NotNull] CommandID commandid, [NotNull] VsShortcut vsShortcut)
    {
      // Each command is stored under the first element of KeyboardShortcuts only.
      VsCommands.Add(vsShortcut.KeyboardShortcuts[0], new[] { new VsCommand(commandid, vsShortcut) });
    }

    public void CollectShortcuts(IProgressIndicator progressIndicator)
    {
      // A repeated call empties the existing stored map first, so the result reflects only the
      // current DTE bindings.
      if (myVsCommands == null)
        myVsCommands = OneToSetSettingAccessor<KeyboardShortcutToVsCommandSettings, KeyboardShortcut, VsCommand>.Create(myShortcutsSettingsStore, myDataContexts.Empty, settings => settings.Commands);
      else
        myVsCommands.Clear();

      progressIndicator.CurrentItemText = "Collecting shortcuts information";
      var commands = myDte.Commands;
      var vsActionManager = Application.ShellComponentsEx.VsActionManager(myActionManager);
      // Progress is counted in commands. Advance runs before any work, so commands that are
      // skipped or throw still move the indicator.
      progressIndicator.Start(commands.Count);
      foreach (Command cmd in commands)
      {
        progressIndicator.Advance();
        try
        {
          var commandid = cmd.GetCommandID();
          // Commands from the product's own command sets are never recorded, so they cannot show
          // up as conflicts with the product's actions.
          if (vsActionManager.VsCommandSets.IsProductCommandSet(commandid))
          {
            continue;
          }
          foreach (VsShortcut shortcut in GetShortcutsFromCommand(cmd))
            AddVsCommand(commandid, shortcut);
        }
        catch (Exception e)
        {
          // A failure on one command is logged and the loop continues with the next one.
          Logger.LogException(e);
        }
      }
    }

    public IList<ActionShortcut> GetShortcutsFromCommand(Command cmd)
    {
      var bindings = cmd.GetBindings();

      // With no bindings, a shared empty list is returned and nothing is allocated.
      if (CollectionUtil.IsEmpty(bindings))
        return EmptyList<ActionShortcut>.InstanceList;

      var result = new List<ActionShortcut>();
      foreach (var binding in bindings)
      {
        var bindingString = binding.ToString();
        try
        {
          // Each binding is parsed from its string form. Bindings whose parsed Shortcut is null
          // are dropped without logging.
          var shortcut = new VsShortcut(bindingString, myBindingsConverter);
          if (shortcut.Shortcut != null)
            result.Add(shortcut);
        }
        catch (KeyboardParseException e)
        {
          // Parse failures are logged silently with the command name and the raw string, and the
          // method goes on with the remaining bindings.
          var exception = new InvalidOperationException(
             string.Format("Failed to parse keyboard bindings string for CommandId='{0}' BindingsString='{1}'.", string.Format("{0} ({1})", cmd.Name, cmd.LocalizedName), bindingString), e);
          Logger.LogExceptionSilently(exception);
        }
      }
      return result;
    }

    public bool HasConflicts(IExecutableAction action)
    {
      return myConflictingActions.ContainsKey(action);
    }

    public List<Pair<VsCommand, bool>> GetConflicts(ActionShortcut shortcut, IList<string> vsScopes)
    {
      // The bool marks whether the clash is in one of the requested scopes. Example: with vsScopes
      // ["Text Editor"], a conflicting command in "Text Editor" gives (cmd, true), one in "Global"
      // gives (cmd, false), and one in "Solution Explorer" is left out. If vsScopes contains
      // "Global", every conflicting command gives true.
      var containsGlobal = vsScopes.Contains("Global");
      var vsCommands = VsCommands.GetValues(shortcut.KeyboardShortcuts[0]);
      var commands = new List<Pair<VsCommand, bool>>();
      foreach (var command in vsCommands)
      {
        var scope = command.Shortcut.Scope;
        if ((vsScopes.Contains(scope) || containsGlobal)
            && ShortcutUtil.HasConflict(shortcut, command.Shortcut))
          commands.Add(Pair.Of(command, true));
        else if (scope == "Global" && ShortcutUtil.HasConflict(shortcut, command.Shortcut))
          commands.Add(Pair.Of(command, false));
      }
      return commands;
    }

    public void AddConflictingAction(IExecutableAction action, params ActionShortcut[] shortcuts)
    {
      ConflictingShortcutActionHandler handler;
      // The handler is created and attached once per action, with an eternal lifetime, so it stays
      // attached until RemoveConflictionAction detaches it.
      if (!myConflictingActions.TryGetValue(action, out handler))
      {
        handler = new ConflictingShortcutActionHandler(myActionManager, myShortcutManager, action,
          myUiTaskExecutor, myVsCmdNameMapping, myApplicationDescriptor, myMainWindow);

        action.AddHandler(EternalLifetime.Instance, handler);
        myConflictingActions.Add(action, handler);
      }
      handler.Shortcuts.AddRange(shortcuts.Select(shortcut => new SingleShortcut(shortcut.KeyboardShortcuts[0])));

      var settingsAccessor = OneToSetSettingAccessor<ConflictingActionsSettings, string, ActionShortcut>.Create(myShortcutsSettingsStore, myDataContexts.Empty, settings => settings.Shortcuts);
      // The same shortcuts are also written to the store under the action id, so they are reloaded
      // as pending entries next time.
      settingsAccessor.Add(action.Id, shortcuts);
    }

    public void RemoveConflictionAction(IExecutableAction action)
    {
      // The dictionary indexer throws if the action was never registered, so callers must check
      // HasConflicts first.
      var handler = myConflictingActions[action];
      myConflictingActions.Remove(action);
      action.RemoveHandler(handler);

      var settingsAccessor = OneToSetSettingAccessor<ConflictingActionsSettings, string, ActionShortcut>.Create(myShortcutsSettingsStore, myDataContexts.Empty, settings => settings.Shortcuts);
      settingsAccessor.RemoveIndex(action.Id);
    }

    public List<IExecutableAction> GetConflictingActions()
    {
      return new List<IExecutableAction>(myConflictingActions.Keys);
    }

    public void RemoveAllActions()
    {
      // The keys are copied first, because RemoveConflictionAction changes the dictionary while it
      // is being enumerated.
      var conflictingActions = new List<IExecutableAction>(myConflictingActions.Keys);
      foreach (var action in conflictingActions)
      {
        RemoveConflictionAction(action);
      }
    }

    public void ApplyPendingConflicts()
    {
      var removedPendingActions = new List<string>();
      foreach (var pendingAction in myPendingConflictingActions)
      {
        var actionId = pendingAction.Key;

        // Ids that do not resolve to an executable action stay pending, so a later call can pick
        // them up.
        var action = myActionManager.TryGetAction(actionId) as IExecutableAction;
        if (action == null)
          continue;

        AddConflictingAction(action, pendingAction.Value.ToArray());
        removedPendingActions.Add(actionId);
      }
      // Keys are removed after the loop, because changing the map during enumeration is not
      // allowed.
      removedPendingActions.ForEach(actionId => myPendingConflictingActions.RemoveKey(actionId));
    }

    public void Clear()
    {
      // Dropping the accessor makes the next VsCommands access recreate it, and recollect from DTE
      // if the store is empty. Stored conflicting-action entries are removed one by one below.
      myVsCommands = null;
      myPendingConflictingActions.Clear();
      List<IExecutableAction> conflictingActions = new List<IExecutableAction>(myConflictingActions.Keys);
      foreach (var action in conflictingActions)
      {
        RemoveConflictionAction(action);
      }
    }
  }
}
