/*
 * Keeps the IDE's own command bindings in step with the action shortcut schemes held by the base
 * manager. At construction it fills a map from logical shortcut scopes to IDE scope names and
 * builds a conflicts manager. If no scheme is current yet, it takes the scheme from settings and
 * may ask the user through a task dialog. Applying a scheme collects the existing IDE bindings,
 * adds default editor bindings, then walks every executable action: it removes conflicting
 * bindings, prepends the action's own bindings, and records which action ids were handled so they
 * can be saved to settings. A per-action cache of shortcuts read back from IDE commands is cleared
 * whenever options, shortcuts or actions change, and restoring clears the actions' bindings and
 * puts the displaced ones back.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows.Forms;
using Avalon.Windows.Controls;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.Application.Progress;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.UI;
using JetBrains.UI.ActionSystem.ShortcutManager;
using JetBrains.UI.Application;
using JetBrains.UI.Application.Progress;
using JetBrains.Util;
using JetBrains.Util.Special;
using JetBrains.VsIntegration.Application;
using JetBrains.VsIntegration.ProjectModel;
using JetBrains.VsIntegration.Settings;
using Microsoft.VisualStudio.Shell.Interop;
using VsConstants = Microsoft.VisualStudio.VSConstants;
using MessageBox = JetBrains.Util.MessageBox;

namespace JetBrains.VsIntegration.ActionManagement
{
  [ShellComponent(ProgramConfigurations.VS_ADDIN)]
  public class VsShortcutManager : ShortcutManagerBase<SchemeEntry>, JetBrains.ActionManagement.ActionLoader.IActionLoadClient
  {
    /// <summary>
    /// IDE scope names used as binding scope strings. The constructor maps the text editor name
    /// under both logical scopes, so it is bound for Global and for TextEditor shortcuts.
    /// </summary>
    public const string GlobalScope = "Global";
    public const string TextEditorScope = "Text Editor";

    private readonly VsActionManager myVsActionManager;

    private readonly IMainWindow myMainWindow;
    private readonly ISettingsStore myShortcutsSettingsStore;
    private readonly DataContexts myDataContexts;
    private readonly IApplicationDescriptor myDescriptor;
    private readonly VsBindingsConverter myBindingsConverter;

    /// <summary>
    /// Exposes the conflicts manager built in the constructor. The binding checks below and the
    /// restore path use it for lookups on existing bindings.
    /// </summary>
    internal VsShortcutConflictsManager ConflictsManager { get { return myConflictsManager; } }

    private readonly EnvDTE.DTE myDte;

    private readonly UITaskExecutor myUiTaskExecutor;

    private readonly IVsCmdNameMapping myVsCmdNameMapping;
    private readonly IVsEnvironmentInformation myVsEnvironmentInformation;

    private readonly VsShortcutConflictsManager myConflictsManager;

    /// <summary>
    /// Maps each logical scope to the IDE scope names it is bound in. A shortcut gets one binding
    /// per listed name, so a Global shortcut is bound at least twice, once under Global and once
    /// under Text Editor.
    /// </summary>
    private readonly OneToListMap<ShortcutScope, string> myVsScopes = new OneToListMap<ShortcutScope, string>();
    /// <summary>
    /// Action ids handled during the current run, grouped by scheme. SaveSetShortcuts writes only
    /// the current scheme's ids to settings and then empties the map.
    /// </summary>
    private readonly OneToSetMap<ShortcutScheme, string> mySetShortcuts = new OneToSetMap<ShortcutScheme, string>();

    /// <summary>
    /// Key looked up in the application descriptor's bag. When the key is present and no scheme
    /// name is stored yet, the constructor shows the scheme selection dialog.
    /// </summary>
    public static readonly PropertyId<bool> IsOobeChoosingAltKeyboardScheme = new PropertyId<bool>("IsOobeChoosingAltKeyboardScheme");

    /// <summary>
    /// Per-action result of GetShortcutsWithScopes, read from IDE commands. One entry is dropped
    /// when its action is removed or its shortcuts are added or removed. The whole cache is cleared
    /// on options changes, on scheme application and on removal from the current scheme.
    /// </summary>
    private readonly Dictionary<IExecutableAction, List<Pair<ActionShortcut, ShortcutScope>>> myCachesShortcutsWithScopes = new Dictionary<IExecutableAction, List<Pair<ActionShortcut, ShortcutScope>>>();

    /// <summary>
    /// Factory the base class uses to create one entry per scheme.
    /// </summary>
    protected override SchemeEntry CreateSchemeEntry(ShortcutScheme scheme)
    {
      return new SchemeEntry(scheme);
    }

    public VsShortcutManager(Lifetime lifetime,
                             VsActionManager actionManager,
                             IApplicationDescriptor descriptor,
                             VsBindingsConverter bindingsConverter,
                             EnvDTE.DTE dte,
                             UITaskExecutor uiTaskExecutor,
                             IVsCmdNameMapping vsCmdNameMapping,
                             [NotNull] IVsEnvironmentInformation vsEnvironmentInformation,
                             IMainWindow mainWindow,
                             VsActionManagerSettingsStorage shortcutsSettingsStorage,
                             DataContexts dataContexts,
                             ISettingsStore settingsStore,
                             VsToolsOptionsMonitor toolsOptionsMonitor)
      : base(lifetime, actionManager)
    {
      // Checked before any field is assigned, because the scope map below reads the IDE version
      // from this object.
      if (vsEnvironmentInformation == null) throw new ArgumentNullException("vsEnvironmentInformation");

      myVsActionManager = actionManager;
      myDescriptor = descriptor;
      myBindingsConverter = bindingsConverter;
      myDte = dte;
      myUiTaskExecutor = uiTaskExecutor;
      myVsCmdNameMapping = vsCmdNameMapping;
      myVsEnvironmentInformation = vsEnvironmentInformation;

      myMainWindow = mainWindow;

      myShortcutsSettingsStore = shortcutsSettingsStorage.SettingsStore;
      myDataContexts = dataContexts;

      // Any IDE options change may alter command bindings, so cached shortcuts are dropped. The
      // subscription ends with the lifetime.
      toolsOptionsMonitor.VsOptionsMightHaveChanged.Advise(lifetime,
                                                           () => myCachesShortcutsWithScopes.Clear());

      var actionCollection = actionManager;
      if (actionCollection != null) {
        // AddBracket subscribes now and unsubscribes when the lifetime ends, so the handler does
        // not outlive the component.
        lifetime.AddBracket(() => actionCollection.ActionRemoved += OnActionRemoved,
                            () => actionCollection.ActionRemoved -= OnActionRemoved);
      }
      
      // A Global shortcut is bound under both IDE scopes, while a TextEditor shortcut is bound
      // only under the editor scope.
      myVsScopes.Add(ShortcutScope.Global, GlobalScope);
      myVsScopes.Add(ShortcutScope.Global, TextEditorScope);
      myVsScopes.Add(ShortcutScope.TextEditor, TextEditorScope);

      // From major version 11 on, the designer scope is added to both logical scopes. For example,
      // a Global shortcut then yields three IDE bindings: Global, Text Editor and the designer
      // scope.
      if (vsEnvironmentInformation.VsVersion2.Major >= 11)
      {
        myVsScopes.Add(ShortcutScope.Global, "XAML UI Designer");
        myVsScopes.Add(ShortcutScope.TextEditor, "XAML UI Designer");
      }

      myConflictsManager = new VsShortcutConflictsManager(lifetime, myVsActionManager, this, myBindingsConverter, 
        myDte, myUiTaskExecutor, myVsCmdNameMapping, myMainWindow, myDescriptor, shortcutsSettingsStorage,
        dataContexts);

      // The stored scheme is consulted only when the base has no current scheme. The stored name
      // is parsed, and if it parses to NotSet, the user is asked only when the descriptor carries
      // the flag.
      if (CurrentScheme == ShortcutScheme.NotSet)
      {
        ShortcutScheme scheme = settingsStore.GetValue(dataContexts.Empty, (UserInterfaceSettings uis) => uis.ShortcutSchemeName).Pipe(
          x => ShortcutScheme.Parse(x));

        // the scheme setting was created for the first time
        if (scheme == ShortcutScheme.NotSet)
        {
          // Without the flag, the scheme stays NotSet and is selected as such, and nothing is
          // written to settings.
          if (descriptor.Bag.TryGet(IsOobeChoosingAltKeyboardScheme))
          {
            // show scheme select and save user option
            Func<ShortcutScheme> selectScheme = () => scheme = ShowSelectShortcutSchemeDialog();
            // CatchSilent logs and swallows exceptions from the dialog. The lambda assigns the
            // outer variable, so if the dialog throws, scheme keeps its NotSet value.
            Logger.CatchSilent(selectScheme);

            // The chosen name is saved, including NotSet if the dialog failed or returned no valid
            // choice.
            settingsStore.SetValue(dataContexts.Empty, (UserInterfaceSettings uis) => uis.ShortcutSchemeName, scheme.ToString());
          }
        }

        SelectShortcutScheme(scheme);
      }
    }

    /// <summary>
    /// Drops the cached shortcuts of a removed action. Non-executable actions never have a cache
    /// entry, so they are ignored.
    /// </summary>
    private void OnActionRemoved(IActionBase[] oldactions, IActionBase action)
    {
      var executable = action as IExecutableAction;
      if (executable != null) myCachesShortcutsWithScopes.Remove(executable);
    }

    public IList<string> GetVsScopes(ShortcutScope scope)
    {
      return myVsScopes[scope];
    }

    /// <summary>
    /// Shows a modal task dialog with three command links and maps the clicked link id to a scheme:
    /// 1 gives VS, 2 gives Idea and 3 gives None. Cancellation is disabled, so a missing button or
    /// an unknown id is treated as an assertion failure and yields NotSet.
    /// </summary>
    private ShortcutScheme ShowSelectShortcutSchemeDialog()
    {
      TaskDialog dialog = new TaskDialog
                     {
                       AllowDialogCancellation = false,
                       Title = WindowUtil.PrependCaptionWithProductName("Keyboard Scheme", myDescriptor),
                       Header = string.Format("Select {0} Shortcuts Scheme", myDescriptor.ProductName),
                       Win32Owner = myMainWindow.Handle
                     };
      // The product name is formatted into the description text, and the underscore marks the
      // access key of the link.
      dialog.CommandLinks.Add(new TaskDialogButtonData(1, "_Visual Studio",
                                                       string.Format("This keyboard scheme adds to the standard Visual Studio keyboard\nshortcuts and was designed for users with a Visual Studio background.\n{0} will override some Visual Studio actions and respond to their keyboard shortcuts.", myDescriptor.ProductName)));
      dialog.CommandLinks.Add(new TaskDialogButtonData(2, "_ReSharper 2.x and IntelliJ IDEA", "Based on the IntelliJ IDEA keyboard layout, this scheme will meet the needs\nof developers with a Java background or those who have gotten accustomed to\nthe IDEA-based keyboard shortcuts in ReSharper versions 2.5 and below."));
      dialog.CommandLinks.Add(new TaskDialogButtonData(3, "Do _Not Set Shortcuts", String.Format("All existing shortcuts will remain intact. To set {0} shortcuts later\ngo to {0} | Options | Environment | General", myDescriptor.ProductName)));
      
      dialog.Show();

      TaskDialogButtonData buttonData = dialog.Result.ButtonData;
      if (buttonData == null)
      {
        Assertion.Fail("buttonData == null");
        return ShortcutScheme.NotSet;
      }

      int buttonId = buttonData.Value;
      switch (buttonId)
      {
        case 2:
          return ShortcutScheme.Idea;
        case 1:
          return ShortcutScheme.VS;
        case 3:
          return ShortcutScheme.None;
      }

      Assertion.Fail("Unknown dialog result id: {0}", buttonId);
      return ShortcutScheme.NotSet;
    }

    /// <summary>
    /// Adds a binding only when the chord is free. It returns at once when this command already
    /// holds the chord in that scope. Otherwise it prepends the chord only when no command holds it
    /// there, so a chord held by another command is left alone.
    /// </summary>
    private void CheckVsCommandShortcut(CommandID commandID, KeyboardShortcut keyboardShortcut, string shortcutScope)
    {
      if (ConflictsManager.IsShortcutBoundInScope(keyboardShortcut, shortcutScope, commandID)) return;

      if (!ConflictsManager.IsShortcutBoundInScope(keyboardShortcut, shortcutScope))
      {
        var command = VsCommandHelpers.GetVsCommandAutomationObject(commandID, myDte);
        command.PrependBinding(myBindingsConverter, shortcutScope, new SingleShortcut(keyboardShortcut));
      }
    }

    /// <summary>
    /// Binds default text editor shortcuts to their commands unless they are already bound
    /// </summary>
    private void CheckVsDefaultShortcuts()
    {
      // Each call pairs a standard editor command with a Ctrl or Ctrl+Shift chord in the editor
      // scope. Each one is subject to the free-chord rule of CheckVsCommandShortcut.
      CheckVsCommandShortcut(new CommandID(VsConstants.VSStd2K, 107),
                             new KeyboardShortcut(Keys.Space, KeyboardModifiers.Control), 
                             TextEditorScope);
      CheckVsCommandShortcut(new CommandID(VsConstants.VSStd2K, 104),
                             new KeyboardShortcut(Keys.Space, KeyboardModifiers.Control | KeyboardModifiers.Shift),
                             TextEditorScope);
      CheckVsCommandShortcut(new CommandID(VsConstants.VSStd2K, 96),
                             new KeyboardShortcut(Keys.Right, KeyboardModifiers.Control), 
                             TextEditorScope);
      CheckVsCommandShortcut(new CommandID(VsConstants.VSStd2K, 97),
                             new KeyboardShortcut(Keys.Right, KeyboardModifiers.Control | KeyboardModifiers.Shift), 
                             TextEditorScope);
      CheckVsCommandShortcut(new CommandID(VsConstants.VSStd2K, 93),
                             new KeyboardShortcut(Keys.Left, KeyboardModifiers.Control), 
                             TextEditorScope);
      CheckVsCommandShortcut(new CommandID(VsConstants.VSStd2K, 94),
                             new KeyboardShortcut(Keys.Left, KeyboardModifiers.Control | KeyboardModifiers.Shift), 
                             TextEditorScope);
    }

    #region shortcuts

    /// <summary>
    /// Selects the scheme, then forgets all collected conflicts and cached shortcuts. For any
    /// scheme but None it runs three progress steps: collecting existing IDE bindings, checking
    /// default editor bindings, and setting each action's shortcuts. With None the scheme is
    /// selected but no IDE binding is touched.
    /// </summary>
    public override void ApplyShortcutScheme(ShortcutScheme scheme, IProgressIndicator progress)
    {
      SelectShortcutScheme(scheme);
      ConflictsManager.Clear();
      myCachesShortcutsWithScopes.Clear();

      progress.TaskName = string.Format("Applying {0} keyboard scheme", scheme);

      // filling in conflicts list

      if (scheme != ShortcutScheme.None)
      {
        progress.Start(3);

        // Existing bindings are collected first, because the bound-in-scope and conflict checks
        // that follow go through the same conflicts manager.
        progress.Advance(1, ConflictsManager.CollectShortcuts);
        CheckVsDefaultShortcuts();
        progress.Advance(1);

        progress.CurrentItemText = "Setting keyboard shortcuts";

        // Emptied so that only ids handled during this application are saved afterwards.
        mySetShortcuts.Clear();

        // applying new shortcuts
        progress.Advance(1, SetupShortcuts);

        // Persists the ids marked by SetupShortcuts, but only those recorded for the current
        // scheme.
        SaveSetShortcuts();
      }
    }

    /// <summary>
    /// Sizes progress as one unit per action plus one for the keyboard scheme check. When that
    /// check throws, it is logged and reported to the user, but the action loop still runs.
    /// </summary>
    private void SetupShortcuts(IProgressIndicator progressIndicator)
    {
      // Copied into a list so the count is known before progress starts.
      List<IExecutableAction> actions = new List<IExecutableAction>(myVsActionManager.GetAllActions().OfType<IExecutableAction>());
      {
        progressIndicator.Start(actions.Count + 1);

        try
        {
          // workaround: restore default keyboard shortcut scheme for 2005 because it's flaky
          string[] presetVs2005Schemes = myVsEnvironmentInformation.VsVersion2.Major == 8 ? new[] {"Visual C# 2005"} : EmptyArray<string>.Instance;
          EnvDTE.Properties dteProperties = myDte.get_Properties("Environment", "Keyboard");
          var property = dteProperties.TryGetProperty("SchemeName");
          if (property != null)
          {
            // Only on major version 8 does the list hold a name. On other versions it is empty and
            // the scheme name is never changed.
            if (Array.IndexOf(presetVs2005Schemes, property.Value) >= 0) property.Value = "(Default)";
          }
        }
        catch (Exception ex)
        {
          Logger.LogExceptionSilently(ex);
          MessageBox.ShowError("Some keyboard shortcuts could not be assigned because the current keyboard scheme is read only.\nChange the keyboard scheme and try again.");
        }
        progressIndicator.Advance();

        // Collects per-action failures so that one failing command does not stop the rest. They
        // are reported together after the loop.
        var cex = new CompoundException();

        foreach (IExecutableAction action in actions)
        {
          // Cancelling stops the loop. Actions not reached are not marked, so they are not saved
          // as having shortcuts.
          if (progressIndicator.IsCanceled)
          {
            break;
          }

          // Binds every shortcut the current scheme entry lists for the action, with errors going
          // into the shared collector.
          SetupShortcuts(action, cex, CurrentEnry.GetShortcuts(action).ToList());
          progressIndicator.Advance();
        }

        if (cex.Exceptions.Any())
        {
          Logger.LogExceptionSilently(cex);
          var sb = new StringBuilder();
          var productName = myDescriptor.ProductName;
          sb.AppendLine("There were non-fatal problems setting {0} keyboard shortcuts.", productName);
          
          sb.AppendLine();
          sb.AppendLine("You can ignore this message if {0} keyboard shortcuts appear working correctly.", productName);

          sb.AppendLine();
          sb.AppendLine();
          sb.AppendLine("If there are any {0} keyboard shortcuts missing, try applying the shortcuts again:", productName);

          sb.AppendLine();
          sb.AppendLine("• At Visual Studio options, Environment | Keyboard Settings page, check whether the default keyboard scheme is selected. If so, make a copy under a different name to make sure it is writable.");
          sb.AppendLine();
          sb.AppendLine("• Optional. Reset all Visual Studio Keyboard Shortcuts at Visual Studio options, Environment | Keyboard Settings page. Note: you will lose all of your keyboard customizations.");
          sb.AppendLine();
          sb.AppendLine("• At {0} Options, Environment | Visual Studio Integration page, use the “Apply” button to try setting keyboard shortcuts once again.", productName);
          sb.AppendLine();

          sb.AppendLine();
          sb.AppendLine("Errors:");
          // Lists at most 16 distinct messages in sorted order. The overflow line counts all
          // collected exceptions, not distinct ones, so 20 errors with 3 distinct messages still
          // print the 3 messages plus "… and 4 more errors".
          int limit = 16;
          cex.Exceptions
            .Select(ex => ExceptionRenderer.RenderException(ex).Message)
            .Distinct().OrderBy()
            .Take(limit)
            .ForEach(s => sb.AppendLine(s));
          if (cex.Exceptions.Count > limit) sb.AppendLine("… and {0:N0} more errors.", cex.Exceptions.Count - limit);
          
          MessageBox.ShowExclamation(sb.ToString(), "Keyboard Shortcuts");
        }
      }
    }

    /// <summary>
    /// Skips actions whose id is already flagged in settings as having shortcuts. Otherwise it
    /// binds just this one shortcut with no collector, so any failure is logged directly.
    /// </summary>
    protected override void ApplyShortcutToCurrentScheme(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
      string actionId = action.Id;
      if (myShortcutsSettingsStore.GetIndexedValue(myDataContexts.Empty, (VsActionManagerSettings s) => s.ActionsWithShortcuts, actionId))
        return;

      SetupShortcuts(action, null, new[] {Pair.Of(shortcut, scope)});
    }

    /// <summary>
    /// Marks the action id as handled before anything else, even when the list is empty, so it is
    /// saved later. Each shortcut's scope is expanded to IDE scope names and one binding is queued
    /// per name. When the action shows conflicts, they are logged and recorded, and conflicting
    /// bindings are removed from modifiable commands. All queued bindings are prepended in one call
    /// at the end. Exceptions go to cex when it is given, otherwise to the log.
    /// </summary>
    private void SetupShortcuts([NotNull] IExecutableAction action, [CanBeNull] CompoundException cex, IList<Pair<ActionShortcut, ShortcutScope>> shortcuts)
    {
      if (action == null) throw new ArgumentNullException("action");
      MarkShortcutsSet(CurrentScheme, action.Id);

      if (CollectionUtil.IsEmpty(shortcuts)) return;

      // If the overridden id fails to parse, the failure is logged and the id stays null, which
      // turns off the skip rule below.
      CommandID overridenCommandId = null;
      string overridenAction = action.OverridenAction;
      if (!string.IsNullOrEmpty(overridenAction))
      {
        try
        {
          overridenCommandId = VsCommandIDConverter.ConvertFromInvariantString(action.OverridenAction);
        }
        catch (Exception ex)
        {
          Logger.LogMessage(LoggingLevel.NORMAL, "Cannot get overriden action for {0}", action.Id);
          Logger.LogExceptionSilently(ex);
        }
      }

      var bindingsToAppend = new List<Pair<string, ActionShortcut>>();
      try
      {
        // The action's command is resolved before the loop. If that fails, no shortcut of this
        // action is bound and the exception reaches the outer catch.
        EnvDTE.Command command = VsCommandHelpers.GetVsCommandAutomationObject(myVsActionManager.VsCommandSets.GetVsCommandIDByActionID(action.Id), myDte);

        foreach (var pair in shortcuts)
        {
          var scope = pair.Second;
          var shortcut = pair.First;
          var scopes = GetVsScopes(scope);

          // workaround for RSRP-170199, avoid binding Ctrl+K, * to extension command that overrides standard VS shortcut.
          if (overridenCommandId != null && shortcut.KeyboardShortcuts.Length == 1)
          {
            if (scopes.All(vsScope => ConflictsManager.IsShortcutBoundInScope(shortcut.KeyboardShortcuts[0], vsScope, overridenCommandId)))
            {
              continue;
            }
          }

          foreach (var vsScope in scopes)
          {
            bindingsToAppend.Add(Pair.Of(vsScope, shortcut));
          }

          // Conflicts are looked up across all mapped scopes. The second value of each pair tells
          // whether that command's bindings may be changed.
          var conflicts = ConflictsManager.GetConflicts(shortcut, scopes);
          if (action.ShowConflict && conflicts.Count > 0)
          {
            Logger.LogMessage(LoggingLevel.NORMAL, "[ShortcutConflict] action='{0}'", action.Id);
            foreach (var conflictCommand in conflicts)
            {
              var conflict = conflictCommand.First;
              // Placeholder kept for the log when mapping the command id to a name throws.
              string conflictingActionName = "<Not get>";
              Logger.CatchSilent(() => conflictingActionName = VsCommandHelpers.TryMapVsCommandIDToVsCommandName(conflict.CommandID, myVsCmdNameMapping));
              Logger.LogMessage(LoggingLevel.NORMAL,
                                "Conflicts with '{0}' ({1}) shortcut={2} scope={3}",
                                conflict.CommandID, conflictingActionName, conflict.Shortcut.Shortcut, conflict.Shortcut.Scope);
            }

            // Records one conflicting entry per shortcut. RestoreAllVsShortcuts later reads these
            // through GetConflictingActions.
            ConflictsManager.AddConflictingAction(action, new ActionShortcut[] {shortcut});

            foreach (Pair<VsCommand, bool> conflictsCommand in conflicts)
            {
              if (!conflictsCommand.Second) // ignore non-modifable commands
              {
                continue;
              }
              VsCommand conflict = conflictsCommand.First;

              EnvDTE.Command conflictingVsCommand = null;
              try
              {
                // Only InvalidOperationException is caught here. Any other exception reaches the
                // outer catch and skips the remaining shortcuts of this action.
                conflictingVsCommand = VsCommandHelpers.GetVsCommandAutomationObject(conflict.CommandID, myDte);
              }
              catch (InvalidOperationException ioe)
              {
                Logger.LogExceptionSilently(ioe);
              }

              if (conflictingVsCommand != null) conflictingVsCommand.RemoveBindingsTo(myBindingsConverter, conflict.Shortcut, conflict.Shortcut.Scope);
            }
          }
        }

        Logger.LogMessage(LoggingLevel.NORMAL, "[VSSM] Append bindings for {0}:{1}",
                          action.Id, bindingsToAppend.AggregateString((builder, pair) =>
                          builder.AppendFormat( " {0}::{1}", pair.First, pair.Second)));

        // Bindings are written only after the conflicting ones have been removed for every
        // shortcut of the action.
        command.PrependBindings(myBindingsConverter, bindingsToAppend);
      }
      catch (Exception ex)
      {
        if (cex != null) cex.Exceptions.Add(ex);
        else Logger.LogException(ex);
      }
    }

    /// <summary>
    /// Records the action id under the scheme so that SaveSetShortcuts can flag it in settings.
    /// </summary>
    private void MarkShortcutsSet(ShortcutScheme currentScheme, string actionId)
    {
      if (mySetShortcuts != null) mySetShortcuts.Add(currentScheme, actionId);
    }

    public override void AddShortcut(ShortcutScheme scheme, IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
      base.AddShortcut(scheme, action, scope, shortcut);

      // Drops only this action's cached shortcuts, so the next read goes back to the IDE commands.
      myCachesShortcutsWithScopes.Remove(action);
    }

    public override void RemoveShortcut(ShortcutScheme scheme, IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
      base.RemoveShortcut(scheme, action, scope, shortcut);

      myCachesShortcutsWithScopes.Remove(action);
    }

    protected override void RemoveShortcutFromCurrentScheme(IExecutableAction action, ShortcutScope scope, ActionShortcut shortcut)
    {
      base.RemoveShortcutFromCurrentScheme(action, scope, shortcut);
      
      // Clears the whole cache rather than a single entry.
      myCachesShortcutsWithScopes.Clear();
    }

    /// <summary>
    /// Actions unknown to the action manager fall back to the base scheme data. Known actions read
    /// their bindings straight from the IDE: the action's own command and its overridden command,
    /// when either exists, each contribute their shortcuts, all tagged Global whatever their IDE
    /// scope. For example, if each of the two commands holds one chord, the result is two Global
    /// pairs. The list is cached and the cached instance is returned.
    /// </summary>
    public override IList<Pair<ActionShortcut, ShortcutScope>> GetShortcutsWithScopes(IExecutableAction action)
    {
      if (action == null) throw new ArgumentNullException("action");
      if (ActionManager.TryGetAction(action.Id) == null) return base.GetShortcutsWithScopes(action);

      List<Pair<ActionShortcut, ShortcutScope>> shortcuts;
      if (!myCachesShortcutsWithScopes.TryGetValue(action, out shortcuts))
      {
        shortcuts = new List<Pair<ActionShortcut, ShortcutScope>>();

        var @default = myVsActionManager.VsCommandSets.TryGetVsCommandIDByActionID(action.Id);
        var overriden = VsCommandActionManager.TryGetOverriddenVsCommandID(action);

        // for actions defined in other packages may be not exists in CurrentEntry
        foreach (var commandId in new[] {@default, overriden})
        {
          if (commandId == null) continue;

          var command = VsCommandHelpers.TryGetVsCommandAutomationObject(commandId, myDte);
          if (command != null) shortcuts.AddRange(ConflictsManager.GetShortcutsFromCommand(command).Select(shortcut => Pair.Of(shortcut, ShortcutScope.Global)));
        }

        myCachesShortcutsWithScopes.Add(action, shortcuts);
      }

      return shortcuts;
    }

    /// <summary>
    /// Returns the base scheme's view as a copy, bypassing the IDE-read cache above.
    /// </summary>
    public IList<Pair<ActionShortcut, ShortcutScope>> GetBaseShortcuts(IExecutableAction action)
    {
      return base.GetShortcutsWithScopes(action).ToList();
    }

    #endregion shortcuts

    #region termination

    /// <summary>
    /// Rebuilds the displaced IDE bindings from the base scheme shortcuts of every action that
    /// recorded conflicts, expanding each shortcut's scope to IDE scope names, then restores them.
    /// </summary>
    internal void RestoreAllVsShortcuts(UITaskExecutor uiTaskExecutor)
    {
      var rsActions = ConflictsManager.GetConflictingActions();

      var conflicts = rsActions.SelectMany(
        act => GetBaseShortcuts(act).Select(
          pair => new {act, Sh = pair.First, Sc = pair.Second}))
        .SelectMany(x => ConflictsManager.GetConflicts(x.Sh, GetVsScopes(x.Sc)))
        .Select(c => c.First).ToList();

      RestoreVsShortcuts(conflicts, rsActions, uiTaskExecutor);
    }

    /// <summary>
    /// Runs as a cancelable UI task. It first clears all bindings of each action's command, then
    /// prepends each displaced binding back on its command in its original scope. Progress counts
    /// one step per action and one per conflict. Cancelling during the first loop also skips the
    /// second, because the second loop checks the same flag.
    /// </summary>
    internal void RestoreVsShortcuts(List<VsCommand> conflicts, List<IExecutableAction> rsActions, UITaskExecutor uiTaskExecutor)
    {
      uiTaskExecutor.SingleThreaded.ExecuteTask("Keyboard", TaskCancelable.Yes, progress =>
      {
        progress.TaskName = "Restoring Visual Studio shortcuts";
        progress.Start(conflicts.Count + rsActions.Count);

        foreach (var action in rsActions)
        {
          if (progress.IsCanceled)
          {
            break;
          }

          var command = VsCommandHelpers.GetVsCommandAutomationObject(myVsActionManager.VsCommandSets.GetVsCommandIDByActionID(action.Id), myDte);
          command.ClearBindings();
          progress.Advance();
        }

        foreach (var conflict in conflicts)
        {
          if (progress.IsCanceled)
          {
            break;
          }

          var command = VsCommandHelpers.GetVsCommandAutomationObject(conflict.CommandID, myDte);
          command.PrependBinding(myBindingsConverter, conflict.Shortcut.Scope, conflict.Shortcut);
          progress.Advance();
        }
        progress.Stop();
      });
    }

    #endregion

    #region ActionLoader.IActionLoadClient Members

    /// <summary>
    /// The per-file load hooks do nothing; only the batch hooks below act.
    /// </summary>
    public void OnBeforeLoadActions(ActionsXmlInfo info)
    {
    }
    public void OnAfterLoadActions(ActionsXmlInfo info)
    {
    }

    /// <summary>
    /// After a batch of action files is loaded, pending conflicts are applied first, then the ids
    /// marked during the load are saved.
    /// </summary>
    public void OnAfterLoadActions(ICollection<ActionsXmlInfo> infos)
    {
      ConflictsManager.ApplyPendingConflicts();
      SaveSetShortcuts();
    }

    /// <summary>
    /// Writes a true flag per recorded id, and only for the map entry matching the current scheme.
    /// Ids recorded under other schemes are dropped when the map is cleared.
    /// ApplyShortcutToCurrentScheme reads this flag to skip actions already bound.
    /// </summary>
    private void SaveSetShortcuts()
    {
      var sC = CurrentEnry.Scheme;
      foreach (var kvp in mySetShortcuts)
      {
        if (sC != kvp.Key) continue;
        foreach (var id in kvp.Value)
        {
          myShortcutsSettingsStore.SetIndexedValue(myDataContexts.Empty, (VsActionManagerSettings s) => s.ActionsWithShortcuts, id, true);
        }
      }
      mySetShortcuts.Clear();
    }

    /// <summary>
    /// Emptied before loading, so only ids marked for actions in this batch are saved afterwards.
    /// </summary>
    public void OnBeforeLoadActions(ICollection<ActionsXmlInfo> infos)
    {
      mySetShortcuts.Clear();
    }


    #endregion
  }
}
