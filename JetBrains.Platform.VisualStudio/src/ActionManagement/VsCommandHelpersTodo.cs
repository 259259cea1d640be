using System;
using System.Collections.Generic;
using System.ComponentModel.Design;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using EnvDTE;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.Progress;
using JetBrains.Threading;
using JetBrains.Util;
using Microsoft.VisualStudio.CommandBars;

namespace JetBrains.VsIntegration.ActionManagement
{
  /// <summary>
  /// Static helpers that walk the IDE's command bars, strip entries owned by the product's command
  /// prefix, and resolve menu items by path, caption or command identifier.
  /// </summary>
  public static class VsCommandHelpersTodo
  {
    #region Cache command bars

    /// <summary>
    /// Builds a name-to-bars map over every reachable command bar; several bars may share one name,
    /// so each name maps to a set.
    /// </summary>
    [NotNull]
    public static OneToSetMap<string, CommandBar> CacheCommandBarsByName(DTE dte)
    {
      var retval = new OneToSetMap<string, CommandBar>();
      // A bar whose Name throws is skipped rather than aborting the whole cache build.
      EnumerateAllCommandBars(dte).ForEach(
        commandbar => Logger.CatchSilent(() => retval.Add(commandbar.Name, commandbar)));
      return retval;
    }

    /// <summary>
    /// Removes buttons whose DTE command name starts with the product prefix, then recurses into
    /// every popup; popups left empty are deleted by the popup overload.
    /// </summary>
    public static void DeleteReSharperMenuItemsFromCommandBar(CommandBar commandBar, IProgressIndicator pi, DTE dte, VsActionManager vsActionManager)
    {
      var startTime = DateTime.Now;

      Logger.LogMessage("Deleting ReSharper menu items from command bar '{0}' STARTED", commandBar.Name);

      var commandBarControls = commandBar.Controls;
      if (commandBarControls != null)
      {
        var buttonsToDelete = new List<CommandBarButton>();
        var popupsCommandbarsList = new List<CommandBarPopup>();
        try
        {
          // Buttons and popups are only collected here; deleting while iterating the live COM
          // collection would shift indexes under the enumerator.
          foreach (CommandBarControl commandBarItem in commandBarControls)
          {
            {
              var commandButton = commandBarItem as CommandBarButton;
              if (commandButton != null)
              {
                CommandID commandID = TryGetVsControlCommandID(commandButton, dte);
                // A button with no resolvable command identifier, or one the DTE does not know, is
                // never deleted.
                var command = (commandID != null) ? ((_DTE) dte).Commands.TryGetItem(commandID) : null;
                if (command != null)
                {
                  // Prefix match ignores case, so any casing of the product prefix counts as
                  // owned.
                  if ((command.Name.StartsWith(vsActionManager.GetProductCommandPrefix(), StringComparison.InvariantCultureIgnoreCase)))
                    buttonsToDelete.Add(commandButton);
                }
                // A button is never also a popup, so the popup check is skipped.
                continue;
              }
            }
            {
              var commandPopupBar = commandBarItem as CommandBarPopup;
              if (commandPopupBar != null)
                popupsCommandbarsList.Add(commandPopupBar);
            }
          }
        }
        catch (ArgumentOutOfRangeException ex)
        {
          // the collection may get corrupted at times ("Argument 'index' is out of range.")
          Logger.LogExceptionSilently(ex);
        }

        // Each deletion is isolated so one failing control does not stop the rest.
        foreach (var commandBarButton in buttonsToDelete)
        {
          try
          {
            Logger.LogMessage("Deleting button '{0}'", commandBarButton.Caption);
            commandBarButton.Delete(false);
          }
          catch (Exception ex)
          {
            Logger.LogExceptionSilently(ex);
          }
        }
        foreach (var commandBarPopup in popupsCommandbarsList)
        {
          // Popups are processed after buttons so the recursion sees this bar already cleaned.
          DeleteReSharperMenuItemsFromCommandBarPopup(commandBarPopup, pi, dte, vsActionManager);
        }
      }

      Logger.LogMessage("Deleting ReSharper menu items from command bar '{0}' FINISHED, elapsed time {1} secs", commandBar.Name, (DateTime.Now - startTime).TotalSeconds);

    }

    /// <summary>
    /// Cleans a popup's child bar and deletes the popup itself when nothing remains, so no empty
    /// submenu is left behind.
    /// </summary>
    public static void DeleteReSharperMenuItemsFromCommandBarPopup(CommandBarPopup popup, IProgressIndicator pi, DTE dte, VsActionManager vsActionManager)
    {
      CommandBar popupCommandbar = null;
      try
      {
        // Reading CommandBar on a popup can throw; such a popup is left untouched.
        popupCommandbar = popup.CommandBar;
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }
      if (popupCommandbar != null)
      {
        DeleteReSharperMenuItemsFromCommandBar(popupCommandbar, pi, dte, vsActionManager);
        // Count is read after the recursive cleanup; a popup that was empty before is deleted as
        // well.
        if (popupCommandbar.Controls.Count == 0)
        {
          //// after removal of menu items command bar becomes empty, we delete it too
          try
          {
            Logger.LogMessage("Deleting popup '{0}'", popup.Caption);
            popup.Delete(false);
          }
          catch (Exception ex)
          {
            Logger.LogExceptionSilently(ex);
          }
        }
      }
    }

    /// <summary>
    /// Fills the specified result list with a command bars that have the same Name given as IActionGroup Id or Presentation.Text.
    /// </summary>
    public static void FindCommandBarsRecursivelyForDynamicGroup(CommandBar bar, IActionGroup group, List<CommandBar> result)
    {
      // Matches either identifier or presentation text; the bar is still descended into after a
      // match, so nested bars with the same name are also collected.
      if (bar.Name == group.Id || bar.Name == group.Presentation.Text)
        result.Add(bar);
      foreach (CommandBarControl control in bar.Controls)
      {
        var popup = control as CommandBarPopup;
        if (popup != null)
        {
          CommandBar childBar = null;
          try
          {
            childBar = popup.CommandBar;
          }
          catch (Exception ex)
          {
            Logger.LogExceptionSilently(ex);
          }
          if (childBar != null)
            FindCommandBarsRecursivelyForDynamicGroup(childBar, group, result);
        }
      }
    }

    /// <summary>
    /// Returns the command bars whose name matches the action group's Id or presentation text.
    /// </summary>
    public static IList<CommandBar> GetCommandBarsByActionGroup(IActionGroup actionGroup, ref OneToSetMap<string, CommandBar> cacheCommandBarsByName, DTE dte)
    {
      // The cache is built lazily and handed back through ref so later calls reuse it.
      if (cacheCommandBarsByName == null)
        cacheCommandBarsByName = CacheCommandBarsByName(dte);

      IEnumerable<CommandBar> result = cacheCommandBarsByName[actionGroup.Id];
      // Empty presentation text is skipped so it does not pull in unnamed bars; a bar matching
      // both keys appears twice.
      if (!StringUtil.IsEmpty(actionGroup.Presentation.Text))
        result = result.Concat(cacheCommandBarsByName[actionGroup.Presentation.Text]);
      return result.ToList();
    }

    #endregion

    #region Helpers

    /// <remarks>
    /// Known formats: 
    /// 1) Text. VS docs says that text is ignored. I didn't check this.
    /// 2) (GuidString:NumberString). The representation of guid as a string is according to
    /// <see cref="Guid.ToString()"/>. The number may be hex or dec, depends on the string representation used.
    /// VS seems to use hex for its commands format. This also solves 
    /// issue 2968: Conflict on resharper "Generate code" 
    /// </remarks>
    [Guard]
    [Obsolete("?? use either name or commandid. ???")]
    public static void ParseVsCommandNameOrCommandId([NotNull] string commandstring, [CanBeNull] out CommandID commandid, [CanBeNull] out string cmdName)
    {
      if (commandstring == null) throw new ArgumentNullException("commandstring");

      // "(guid:number)" yields a command identifier; parentheses without a colon yield neither
      // output; anything else is taken as a name.
      if (commandstring.StartsWith("(") && commandstring.EndsWith(")"))
      {
        var colonPos = commandstring.IndexOf(":");
        if (colonPos >= 0)
        {
          string strGuid = commandstring.Substring(1, colonPos - 1);
          // Takes the text between the colon and the closing parenthesis, e.g. "(g:42)" gives
          // "42". Text that is not decimal is read as hex, and bad input throws.
          string strNumber = commandstring.Substring(colonPos + 1, commandstring.Length - colonPos - 2);
          int number;
          if (!int.TryParse(strNumber, out number))
            number = int.Parse(strNumber.StartsWith("0x", StringComparison.OrdinalIgnoreCase) ? strNumber.Substring(2) : strNumber, NumberStyles.HexNumber);
          commandid = new CommandID(new Guid(strGuid), number);
          cmdName = null;
        }
        else
        {
          commandid = null;
          cmdName = null;
        }
      }
      else
      {
        commandid = null;
        cmdName = commandstring;      
      }
    }

    [CanBeNull]
    public static CommandBarControl TryFindReSharperCommandBarControlByActionId([NotNull] CommandBar parentCommandBar, [NotNull] string actionID, EnvDTE.DTE dte, VsActionManager vsActionManager)
    {
      if (parentCommandBar == null) throw new ArgumentNullException("parentCommandBar");
      if (actionID == null) throw new ArgumentNullException("actionID");

      // Only controls mapping to a product action with exactly this identifier match; the first
      // match in bar order is returned.
      foreach (CommandBarControl control in parentCommandBar.Controls as CommandBarControls)
      {
        if (control == null)
          continue;

        CommandID vsCommandid = TryGetVsControlCommandID(control, dte);
        if (vsCommandid == null)
          continue; // command bar button is not VS command

        var cmdActionID = vsActionManager.VsCommandSets.TryGetActionIDByVsCommandID(vsCommandid);
        if (cmdActionID == null)
          continue; // doesn't correspond to any R# command

        var action = vsActionManager.TryGetAction(cmdActionID) as IUpdatableAction;
        if (action != null && action.Id == actionID)
          return control;
      }

      return null;
    }

    /// <summary>
    /// Converts an ActionID into a reference to a VS Menu Item.
    /// </summary>
    /// <param name="actionId">The VSMenu Action ID.</param>
    /// <exception cref="InvalidOperationException">ActionId does not start with the VS menu path prefix.</exception>
    /// <remarks>
    /// Any of the return values may be <see langword="null"/>. Thus:
    /// - if <paramref name="commandBar"/> is <see langword="null"/>, we couldn't find main parent menu
    /// - if sub-menu was not found, <paramref name="commandBar"/> will be the parent command bar that should contain the sub-menu.
    /// - if command button was not found, <paramref name="commandBar"/> will contain the parent command bar, or the last found in the path.
    /// </remarks>
    public static void TryFindVsMenuItem([NotNull] string actionId, [CanBeNull] out CommandBar commandBar, [CanBeNull] out CommandBarButton commandButton, out int? indexInCommandBar, DTE dte)
    {
      if (actionId == null) throw new ArgumentNullException("actionId");

      // Paths look like "VS#Bar#Sub#Item": the first segment names a top-level bar, the rest name
      // controls walked in order.
      if (!actionId.StartsWith("VS#"))
      {
        const string message = "Cannot find VS control for a VS command because the Action ID passed in does not represent a VS Menu Path (prefix required).";
        var error = new InvalidOperationException(message);
        throw error;
      }

      var parts = actionId.Substring("VS#".Length).Split(new[] {'#'});
      commandBar = null;
      commandButton = null;
      indexInCommandBar = null;

      CommandBar currentCommandBar = null;
      try
      {
        // An unknown top-level bar name throws here; it is logged and all outputs stay null.
        currentCommandBar = ((CommandBars) dte.CommandBars)[parts[0]];
      }
      catch (Exception ex)
      {
        Logger.LogExceptionSilently(ex);
      }
      if (currentCommandBar == null)
        return;

      if (parts.Length == 1)
      {
        commandBar = currentCommandBar;
      }
      else
      {
        // No upper bound is needed: every branch returns by the last segment, because a popup
        // returns at the end and a non-popup returns at once.
        for (int i = 1; true; i++)
        {
          commandBar = currentCommandBar;
          var controlName = parts[i];
          CommandBarControl currentControl;
          try
          {
            // indexInCommandBar keeps the index from the last lookup, so after a miss it is null
            // and after a hit it is that control's position.
            VsCommandHelpersTodo.TryGetVsCommandBarControlByName(currentCommandBar, controlName, out currentControl, out indexInCommandBar, dte);
          }
          catch(Exception)
          {
            return;
          }
          if (currentControl == null)
            return;

          if (currentControl is CommandBarPopup)
          {
            try
            {
              currentCommandBar = ((CommandBarPopup) currentControl).CommandBar;
            }
            catch (COMException)
            {
              // Command bar is not available. Pathalogical scenario. Let's avoid crash.
              return;
            }
            if (i == parts.Length - 1)
            {
              commandBar = currentCommandBar;
              return;
            }
          }
          else
          {
            // A non-popup found before the final segment ends the walk with no button and
            // commandBar set to the bar holding it.
            if (i == parts.Length - 1)
              commandButton = currentControl as CommandBarButton;
            return;
          }
        }
      }
    }

    /// <summary>
    /// if command is not found, <paramref name="control"/> will be null.
    /// </summary>
    public static void TryGetVsCommandBarControlByCommandID([NotNull] CommandBar commandBar, [NotNull] CommandID commandid, [CanBeNull] out CommandBarControl control, out int? index, DTE dte)
    {
      if (commandBar == null) throw new ArgumentNullException("commandBar");
      if (commandid == null) throw new ArgumentNullException("commandid");

      // index counts every control in order, so it is the position in Controls.
      var i = 0;
      foreach (CommandBarControl controlFound in commandBar.Controls as CommandBarControls)
      {
        if (commandid.Equals(TryGetVsControlCommandID(controlFound, dte)))
        {
          control = controlFound;
          index = i;
          return;
        }
        i ++;
      }

      control = null;
      index = null;
    }

    /// <summary> Tries to find a command using name or guid without dashes, a single number parameter is sipped.</summary>
    /// <remarks>Tries to find a command using name or guid without dashes, a single number parameter is sipped.</remarks>
    public static void TryGetVsCommandBarControlByName(
      [NotNull] CommandBar commandBar, [NotNull] string name, [CanBeNull] out CommandBarControl control, out int? index, DTE dte)
    {
      if (commandBar == null) throw new ArgumentNullException("commandBar");
      if (name == null) throw new ArgumentNullException("name");

      string commandName;
      CommandID commandid;
      // A "(guid:number)" segment is looked up by command identifier, anything else by caption;
      // parentheses without a colon give no match.
      ParseVsCommandNameOrCommandId(name, out commandid, out commandName);
      if (commandid != null)
      {
        TryGetVsCommandBarControlByCommandID(commandBar, commandid, out control, out index, dte);
      }
      else
      {
        if (commandName != null)
        {
          try
          {
            int i = 0;
            foreach (var sub in commandBar.Controls as CommandBarControls)
            {
              if (!(sub is CommandBarControl))
              {
                continue;
              }

              var subAsButton = (CommandBarControl) sub;

              if (TodoRemove.ControlCaptionMatchesName(commandName, subAsButton))
              {
                control = subAsButton;
                index = i;
                return;
              }
              // The index counts only controls, matching the position among them.
              i ++;
            }
          }  catch(Exception ex)
          {
            Logger.LogExceptionSilently(ex);
          }
        }
        index = null;
        control = null;
      }
    }

    /// <returns> <see langword="null"/> if failed to identify command.</returns>
    [CanBeNull]
    public static CommandID TryGetVsControlCommandID([NotNull] this CommandBarControl control, EnvDTE.DTE dte)
    {
      if (control == null) throw new ArgumentNullException("control");

      try
      {
        string strGuid;
        int cmdId;
        // CommandInfo fails for controls not bound to a command; any failure yields null rather
        // than an exception.
        dte.Commands.CommandInfo(control, out strGuid, out cmdId);
        return new CommandID(new Guid(strGuid), cmdId);
      }
      catch (Exception ex)
      {
        Logger.DropException(ex);
        return null;
      }
    }

    #endregion

    [NotNull]
    private static IEnumerable<CommandBar> EnumerateAllCommandBars(DTE dte)
    {
      // A popup whose child bar cannot be read gives null, which is filtered out.
      Func<CommandBarPopup, CommandBar> FGetPopupBar = popup => 
        {
          CommandBar bar = null;
          try
          {
            bar = popup.CommandBar;
          }
          catch (Exception ex)
          {
            Logger.LogExceptionSilently(ex);
          }
          return bar;
        };
      // hashVisited stops cycles and repeat visits when bars are reachable from several popups;
      // hashByName serves only for the log counts.
      var hashVisited = new JetHashSet<CommandBar>();
      var hashByName = new JetHashSet<string>();
      return CollectionUtil.EnumerateRecursivelyBfs<CommandBar>(null, node =>
          {
            // The traversal starts from a null root whose children are the top-level bars.
            if (node == null)
            {
              // root
              var rootbars = ((CommandBars) dte.CommandBars).OfType<CommandBar>().ToList();
              hashVisited.UnionWith(rootbars);
              Logger.Catch(() => hashByName.UnionWith(rootbars.Select(bar => bar.Name)));
              return rootbars;
            }
            else
            {
              // sub-command bar
              var children = node.Controls.OfType<CommandBarPopup>().Select(FGetPopupBar).WhereNotNull().Except(hashVisited).ToList();
              hashVisited.UnionWith(children);
              Logger.Catch(() => hashByName.UnionWith(children.Select(bar => bar.Name)));
              Logger.LogMessage("[CommandBar] ByName: {0}, total: {1}.", hashByName.Count, hashVisited.Count);
              return children;
            }
          })
        .WhereNotNull();
    }
  }
}
