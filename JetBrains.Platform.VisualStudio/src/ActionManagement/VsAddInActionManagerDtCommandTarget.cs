/*
 * Static handlers behind the DTE add-in command target's Exec and QueryStatus. Each one turns a
 * DTE command name into a product action ID, looks the action up in the manager, then either runs
 * it or reports its enabled, visible and checked state. Name resolution tries a combo-box form
 * without the "_1" suffix, and finds the DTE command from an embedded command ID or from its name.
 * The command is then mapped through the command sets, with a fallback that derives the ID from a
 * prefixed name. Exceptions are logged instead of propagating.
 */
using System;
using System.ComponentModel.Design;
using EnvDTE;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Threading;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.ActionManagement
{
  /// <summary>
  ///   Functions that call the common shared VsActionManager from that internal class.
  /// </summary>
  public static class VsAddInActionManagerDtCommandTarget
  {
    /* Implements IDTCommandTarget.Exec. */
    [Guard(Rgc.Guarded)]
    public static void Exec(VsActionManager manager, string CmdName, vsCommandExecOption ExecuteOption, ref object VariantIn, ref object VariantOut, ref bool Handled, DTE dte, VsActionManager vsActionManager)
    {
      // An unresolved name returns without touching Handled, so the command is left to other
      // handlers.
      string actionid = TryGetActionIdForVsCommandName(CmdName, dte, vsActionManager);

      if (actionid == null)
      {
        return;
      }

      IExecutableAction action = (IExecutableAction) manager.TryGetAction(actionid);
      if (action == null)
        return;

      try
      {
        // Combo-box actions take parameters and are refused; the exception is caught below and
        // logged.
        if (manager.IsActionComboBox(action.Id))
          throw new NotSupportedException("Commands with params currently unsupported.");

        // An action that updates as enabled runs directly; otherwise the manager runs its
        // overridden path with the caller's variants.
        if (manager.UpdateAction(action, null))
          manager.ExecuteActionUnsafe(action, null);
        else
        {
          manager.ExecuteOverridenAction(action, VariantIn, VariantOut);
        }
      }
      catch (Exception ex)
      {
        Logger.LogException(ex);
      }
      finally
      {
        // Handled is set whenever an action was found, even if running it threw.
        Handled = true;
      }
    }

    /* Implements IDTCommandTarget.QueryStatus(string, vsCommandStatusTextWanted, out, out). */
    [Guard(Rgc.Guarded)]
    public static void QueryStatus(VsActionManager manager, string CmdName, vsCommandStatusTextWanted NeededText, ref vsCommandStatus StatusOption, ref object CommandText, DTE dte, VsActionManager vsActionManager)
    {
      string actionid = TryGetActionIdForVsCommandName(CmdName, dte, vsActionManager);
      // An unknown name or an action that is not updatable leaves action null, which is reported
      // below as merely supported.
      IUpdatableAction action = (actionid != null) ? manager.TryGetAction(actionid) as IUpdatableAction : null;

      try
      {
        if (action != null)
        {
          // Fired before updating so that subscribers can refresh the state the update reads.
          manager.BeforeActionsUpdated.Fire();

          // Counts as enabled when the update succeeds, or when an executable action has an
          // overridden VS command to fall back on.
          bool enabled = manager.UpdateAction(action, null) || action is IExecutableAction && VsCommandActionManager.TryGetOverriddenVsCommandID((IExecutableAction) action) != null;

          // A disabled action with no presentation, or a hidden one, is reported invisible; an
          // enabled one is Supported|Enabled; a disabled but visible one is just Supported.
          if (!enabled && (action.Presentation == null || !action.Presentation.Visible))
            StatusOption = vsCommandStatus.vsCommandStatusInvisible;
          else if (enabled)
            StatusOption = vsCommandStatus.vsCommandStatusSupported | vsCommandStatus.vsCommandStatusEnabled;
          else
            StatusOption = vsCommandStatus.vsCommandStatusSupported;

          CheckedActionPresentation checkedPresentation = action.Presentation as CheckedActionPresentation;
          // Latched is added on top of whichever status was chosen when the action's presentation
          // is checked.
          if (checkedPresentation != null && checkedPresentation.Checked)
            StatusOption |= vsCommandStatus.vsCommandStatusLatched;
        }
        else
          StatusOption = vsCommandStatus.vsCommandStatusSupported;
      }
      catch (Exception ex)
      {
        // On an exception, StatusOption keeps whatever value it had reached.
        Logger.LogException(ex);
      }
    }


    [CanBeNull]
    private static string TryGetActionIdForVsCommandName([NotNull] string vsCommandName, DTE dte, VsActionManager vsActionManager)
    {
      if (vsCommandName == null) throw new ArgumentNullException("vsCommandName");

      // VS may add "_1" to names with & in them - try to map around it.
      if (vsCommandName.EndsWith("_1"))
      {
        string actionId = TryGetActionIdForVsCommandName(vsCommandName.Substring(0, vsCommandName.Length - "_1".Length), dte, vsActionManager);
        if (!StringUtil.IsEmpty(actionId) && vsActionManager.IsActionComboBox(actionId))
          return actionId;
      }

      Command vsCommand;
      {
        string vsCommandNameAgain;
        CommandID commandId;
        // The parser yields either a CommandID embedded in the name or a plain command name; the
        // branches below try whichever one it set.
        VsCommandHelpersTodo.ParseVsCommandNameOrCommandId(vsCommandName, out commandId, out vsCommandNameAgain);


        if (commandId != null)
        {
          try
          {
            // The command has the "command id" instead of the "command name" (hacked the command id into the name).
            vsCommand = dte.Commands.Item(commandId.Guid.ToString("B"), commandId.ID);
          }
          catch
          {
            vsCommand = null;
          }
        }
        else if (vsCommandNameAgain != null)
        {
          try
          {
            // A name with index -1 is used to look the command up by name alone; lookup failure
            // gives null.
            vsCommand = dte.Commands.Item(vsCommandNameAgain, -1);
          }
          catch
          {
            vsCommand = null;
          }
        }
        else
        {
          vsCommand = null;
        }
      }

      if (vsCommand == null)
        return null;

      // Handle a regular action ID.
      string actionid = vsActionManager.VsCommandSets.TryGetActionIDByVsCommandID(new CommandID(new Guid(vsCommand.Guid), vsCommand.ID));
      if (actionid != null)
        return actionid;

      // Handle other actions.
      if (vsCommandName.StartsWith(vsActionManager.GetProductCommandPrefix(), StringComparison.InvariantCultureIgnoreCase))
        actionid = vsCommandName.Substring(vsActionManager.GetProductCommandPrefix().Length + 1).Replace('_', '.');

      if (actionid != null)
        return actionid;

      return null;
    }
  }
}
