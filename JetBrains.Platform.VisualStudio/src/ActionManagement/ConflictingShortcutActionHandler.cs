using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.VisualStudio;
using Microsoft.VisualStudio.Shell.Interop;
using VSStd97CmdID = Microsoft.VisualStudio.VSConstants.VSStd97CmdID;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Interop.WinApi;
using JetBrains.UI.Application.Progress;
using JetBrains.UI.Application;
using JetBrains.Util;
using System.Linq;
using Pair=JetBrains.Util.Pair;

namespace JetBrains.VsIntegration.ActionManagement
{
  internal class ConflictingShortcutActionHandler : IActionHandler
  {
    private readonly VsActionManager myActionManager;
    private readonly VsShortcutManager myShortcutsManager;
    private readonly IExecutableAction myAction;
    private bool myPassUpdateAndExecute;
    /// <summary>
    /// Only the first keystroke of each entry is tested by InvokedByShortcut.
    /// </summary>
    public readonly JetHashSet<SingleShortcut> Shortcuts = new JetHashSet<SingleShortcut>();

    private readonly UITaskExecutor myUiTaskExecutor;

    private readonly IVsCmdNameMapping myVsCmdNameMapping;

    private readonly IApplicationDescriptor myApplicationDescriptor;
    private readonly IMainWindow myMainWindow;


    public ConflictingShortcutActionHandler(VsActionManager actionManager,
      VsShortcutManager shortcutManager,
      IExecutableAction action,
      UITaskExecutor uiTaskExecutor,
      IVsCmdNameMapping vsCmdNameMapping,
      IApplicationDescriptor applicationDescriptor,
      IMainWindow mainWindow)
    {
      this.myActionManager = actionManager;
      this.myShortcutsManager = shortcutManager;
      this.myAction = action;

      this.myUiTaskExecutor = uiTaskExecutor;
      myVsCmdNameMapping = vsCmdNameMapping;
      myApplicationDescriptor = applicationDescriptor;
      myMainWindow = mainWindow;
    }

    /// <summary>
    /// Returns the first entry, in set iteration order, whose first keystroke is currently held, or
    /// null when none is.
    /// </summary>
    private SingleShortcut InvokedByShortcut()
    {
      foreach (SingleShortcut shortcut in Shortcuts)
      {
        if (ShortcutIsPressed(shortcut.KeyboardShortcuts[0]))
        {
          return shortcut;
        }
      }
              
      return null;
    }

    /// <summary>
    /// GetKeyboardState fills one byte per virtual key, 256 in all, indexed here by the shortcut's
    /// key code; a set high bit (0x80) means the key is down. The current modifiers come from
    /// Control.ModifierKeys, so for a Ctrl+T shortcut with T down and only Ctrl held, the rebuilt
    /// Ctrl+T is offered to Accept, which decides the match.
    /// </summary>
    private static bool ShortcutIsPressed(KeyboardShortcut shortcut)
    {
      const int len = 256;
      var buffer = new byte[len];

      bool success = Win32Declarations.GetKeyboardState(buffer);
      if (!success)
        return false; // probably lost a race with VS having focus or whatnot

      if ((buffer[(int)shortcut.Key] & 0x80) == 0)
        return false; // did not hit the shortcut's main key, regardless of modifiers

      KeyboardModifiers modifiers = KeyboardModifiersUtils.FetchModifiersMask(Control.ModifierKeys);
      var handler = new KeyboardShortcut(shortcut.Key, modifiers);
      if (shortcut.Accept(handler))
        return true;
      return false;
    }

    /// <summary>
    /// Returns true whenever a tracked shortcut is held, even if the next handler would return
    /// false.
    /// </summary>
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      if (myPassUpdateAndExecute) return nextUpdate();
      return InvokedByShortcut() != null || nextUpdate();
    }

    /// <summary>
    /// The shortcut must be the same instance, while the scope is compared by value.
    /// </summary>
    private static bool ContainsShortcut(IList<Pair<ActionShortcut, ShortcutScope>> actionShortcuts, Pair<ActionShortcut, ShortcutScope> shortcutPair)
    {
      return actionShortcuts.Any(
        pair => ReferenceEquals(pair.First, shortcutPair.First) && pair.Second == shortcutPair.Second);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      if (myPassUpdateAndExecute)
      {
        nextExecute();
        return;
      }

      var shortcut = InvokedByShortcut();
      var actionShortcut = shortcut as ActionShortcut;
      // Invocations that do not come from one of the tracked ActionShortcut entries, including
      // mouse or menu invocation, are left to the next handler.
      if (actionShortcut == null)
      {
        nextExecute();
        return;
      }

      // If no base shortcut ends with the pressed keystroke, the scope stays at its default value
      // and actionShortcut stays as pressed.
      ShortcutScope scope = default(ShortcutScope);
      // The first base shortcut whose last keystroke equals the pressed one wins, and its scope is
      // used from here on.
      foreach (var pair in myShortcutsManager.GetBaseShortcuts(myAction))
      {
        var conflictedShortcut = pair.First;
        if (shortcut.Shortcut == conflictedShortcut.KeyboardShortcuts[conflictedShortcut.KeyboardShortcuts.Length - 1])
        {
          // if we're invoked by the second shortcut of a chord, we need to pass the first, too
          actionShortcut = conflictedShortcut;
          scope = pair.Second;
          break;
        }
      }

      IList<Pair<ActionShortcut, ShortcutScope>> baseShortcuts = myShortcutsManager.GetBaseShortcuts(myAction);
      // A pair that is no longer among the action's base shortcuts means the conflict record is
      // out of date: it is dropped and the action runs without any dialog.
      if (!ContainsShortcut(baseShortcuts, Pair.Of(actionShortcut, scope)))
      {
        myShortcutsManager.ConflictsManager.RemoveConflictionAction(myAction);
        myActionManager.ExecuteActionIfAvailable(myAction);
        return;
      }

      var conflictingActions = myShortcutsManager.ConflictsManager.GetConflicts(actionShortcut, myShortcutsManager.GetVsScopes(scope));
      
      if (conflictingActions.Count == 0)
      {
        // The flag is never cleared again in this class, so from now on this handler only
        // forwards.
        myPassUpdateAndExecute = true;
        myActionManager.ExecuteActionIfAvailable(myAction);
        return;
      }

      using (var form = new VsConflictingShortcutForm(myVsCmdNameMapping, myApplicationDescriptor, myMainWindow, myActionManager, myShortcutsManager))
      {
        form.SetShortcut(actionShortcut);
        form.SetAction(myAction);
        form.SetVsActions(conflictingActions.Select(pair => pair.First).ToList());
        if (form.ShowDialog(myMainWindow) != DialogResult.OK)
          return;

        switch (form.Result)
        {
          case VsConflictingShortcutForm.UseShortcutResult.USE_RESHARPER:
            if (form.ApplyToAll)
              myShortcutsManager.ConflictsManager.RemoveAllActions();
            else
            {
              Shortcuts.Remove(shortcut);
              if (Shortcuts.Count == 0)
                myShortcutsManager.ConflictsManager.RemoveConflictionAction(myAction);
            }
            try
            {
              myPassUpdateAndExecute = true;
              myActionManager.ExecuteActionIfAvailable(myAction);
            }
            finally
            {
              myPassUpdateAndExecute = false;
            }
            break;

          case VsConflictingShortcutForm.UseShortcutResult.USE_VS:
            if (form.ApplyToAll)
            {
              myShortcutsManager.RestoreAllVsShortcuts(myUiTaskExecutor);
              myShortcutsManager.ConflictsManager.RemoveAllActions();

            }
            else
            {
              var actions = new List<IExecutableAction>{myAction};
              myShortcutsManager.RestoreVsShortcuts(conflictingActions.Select(pair => pair.First).ToList(), actions, myUiTaskExecutor);
              myShortcutsManager.ConflictsManager.RemoveConflictionAction(myAction);
            }
            break;

          // Like USE_VS without ApplyToAll, then puts the action's VS command name on the
          // clipboard and opens the Customize Keyboard command.
          case VsConflictingShortcutForm.UseShortcutResult.USE_VS_AND_CUSTOMIZE:
            {
              var actions = new List<IExecutableAction> {myAction};
              myShortcutsManager.RestoreVsShortcuts(conflictingActions.Select(pair => pair.First).ToList(), actions, myUiTaskExecutor);
              myShortcutsManager.ConflictsManager.RemoveConflictionAction(myAction);          

              try
              {
                System.Windows.Forms.Clipboard.SetText(VsCommandActionManager.GetVsCommandName(myAction, myActionManager, myVsCmdNameMapping)); // for fetching later
              }
              catch (ExternalException)
              {
              }
              VsActionManagerEx.ExecuteVsCommand(myActionManager, VSConstants.GUID_VSStandardCommandSet97, VSStd97CmdID.CustomizeKeyboard);
            }
            break;
        }
      }
    }
  }
}
