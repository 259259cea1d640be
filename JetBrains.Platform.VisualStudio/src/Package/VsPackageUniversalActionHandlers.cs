/*
 * Registers two callbacks on the shared command-target handler lists for the given lifetime so
 * that three actions in the actions command set, Resume, Suspend and ToggleSuspended, are answered
 * even while the product is suspended. The exec callback maps the incoming CommandID to action
 * data, matches its ID string and runs the matching SuspendResume call through ReentrancyGuard.
 * The query-status callback reads IsSuspended to choose each command's visibility or checked state
 * and fills in menu text built from the product name. Commands from another group get
 * OLECMDERR_E_UNKNOWNGROUP, and unmatched commands in the group get OLECMDERR_E_NOTSUPPORTED.
 */
using System;
using System.ComponentModel.Design;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using JetBrains.DataFlow;
using JetBrains.Interop.WinApi;
using JetBrains.Threading;
using JetBrains.VsIntegration.ActionManagement;
using Microsoft.VisualStudio.OLE.Interop;

namespace JetBrains.VsIntegration.Package
{
  /// <summary>
  /// Universal action handlers.
  /// </summary>
  /// <remarks>
  /// We need to continue handling the 'universal action' handlers even after we've been suspended.
  /// This re-enables a UI for the user to re-enable Gold, even if all of the other handlers are disabled.
  /// </remarks>
  [EnvironmentComponent(Sharing.Common)]
  public class VsPackageUniversalActionHandlers
  {
    /// <summary>
    /// Read on each status query to build menu text, for example "Suspend " followed by
    /// ProductName.
    /// </summary>
    [NotNull] private readonly IProductNameAndVersion myNameAndVersion;
    [NotNull] private readonly SuspendResume mySuspendResume;
    /// <summary>
    /// Supplies the actions command-set GUID and maps VS command IDs to action data whose ID string
    /// selects the branch taken.
    /// </summary>
    [NotNull] private readonly IVsCtoData myVsCtoData;

    public unsafe VsPackageUniversalActionHandlers([NotNull] Lifetime lifetime, [NotNull] VsPackageCommandTargetHandlers handlers,
                                              [NotNull] IProductNameAndVersion nameAndVersion, [NotNull] IVsCtoData vsCtoData,
                                              [NotNull] SuspendResume suspendResume)
    {
      if (lifetime == null) throw new ArgumentNullException("lifetime");
      if (handlers == null) throw new ArgumentNullException("handlers");
      if (nameAndVersion == null) throw new ArgumentNullException("nameAndVersion");
      if (vsCtoData == null) throw new ArgumentNullException("vsCtoData");
      if (suspendResume == null) throw new ArgumentNullException("suspendResume");

      myNameAndVersion = nameAndVersion;
      myVsCtoData = vsCtoData;
      mySuspendResume = suspendResume;

      // Both registrations are tied to the given lifetime.
      handlers.QueryStatusHandlers.Add(lifetime, UniversalActionsQueryStatus);
      handlers.ExecHandlers.Add(lifetime, UniversalActionsExec);
    }

    private HResults UniversalActionsExec(CommandID commandid, OLECMDEXECOPT olecmdexecopt, IntPtr vIn, IntPtr vOut)
    {
      // The group GUID is checked before any lookup, so commands from other groups are rejected
      // cheaply.
      if (commandid.Guid != myVsCtoData.ActionsCommandSetGuid) return HResults.OLECMDERR_E_UNKNOWNGROUP;
      // Help requests are refused instead of running the action.
      if (olecmdexecopt == OLECMDEXECOPT.OLECMDEXECOPT_SHOWHELP) return HResults.E_NOTIMPL;

      VsCtoActionData commandData = myVsCtoData.TryGetActionDataByVsCommandID(commandid);
      if (commandData == null) return HResults.OLECMDERR_E_NOTSUPPORTED;  // Not our command handler to handle this.

      string id = commandData.ID;
      if (id == "Resume")
      {
        // ReentrancyGuard runs the call now or queues it under this name, and S_OK is returned
        // either way, so success is reported even when the work is deferred.
        ReentrancyGuard.Current.ExecuteOrQueue("Resume", () => mySuspendResume.Resume());
        return HResults.S_OK;
      }
      if (id == "Suspend")
      {
        ReentrancyGuard.Current.ExecuteOrQueue("Suspend", () => mySuspendResume.Suspend());
        return HResults.S_OK;
      }
      if (id == "ToggleSuspended")
      {
        ReentrancyGuard.Current.ExecuteOrQueue("ToggleSuspended", () => mySuspendResume.ToggleSuspended());
        return HResults.S_OK;
      }
      // The command belongs to the group but its action ID is none of the three handled here.
      return HResults.OLECMDERR_E_NOTSUPPORTED;
    }

    private unsafe HResults UniversalActionsQueryStatus(ref Guid guidGroupRef, uint nCmds, OLECMD[] oleCmd, OLECMDTEXT* pOleText)
    {
      if (guidGroupRef != myVsCtoData.ActionsCommandSetGuid) return HResults.OLECMDERR_E_UNKNOWNGROUP;
      for (int i = 0; i < nCmds; i++)
      {
        // Each command ID is paired with the group GUID for lookup, and commands without action
        // data are skipped.
        var commandData = myVsCtoData.TryGetActionDataByVsCommandID(new CommandID(guidGroupRef, (int)oleCmd[i].cmdID));
        if (commandData == null) continue;  // Not our command handler to handle this.

        var id = commandData.ID;
        // Both flag sets include SUPPORTED, so the command is claimed whether it is shown or
        // hidden.
        uint shown = (uint)OLECMDF.OLECMDF_SUPPORTED | (uint)OLECMDF.OLECMDF_ENABLED;
        uint hidden = (uint)OLECMDF.OLECMDF_SUPPORTED | (uint)OLECMDF.OLECMDF_INVISIBLE;
        if (id == "Resume")
        {
          // Resume is shown only while suspended (IsSuspended true gives shown, false gives
          // hidden), and Suspend below is the inverse, so only one of the two is visible at a
          // time.
          oleCmd[0].cmdf = (mySuspendResume.IsSuspended.Value) ? shown : hidden;
          // Text is written only when the caller supplied a text buffer.
          if (pOleText != (OLECMDTEXT*)0)
          {
            OleCmdText.SetText(pOleText, "Resume " + myNameAndVersion.ProductName);
          }
          return HResults.S_OK;
        }
        if (id == "Suspend")
        {
          oleCmd[0].cmdf = (mySuspendResume.IsSuspended.Value) ? hidden : shown;
          if (pOleText != (OLECMDTEXT*)0)
          {
            OleCmdText.SetText(pOleText, "Suspend " + myNameAndVersion.ProductName);
          }
          return HResults.S_OK;
        }
        if (id == "ToggleSuspended")
        {
          // Toggle is always shown and enabled, and LATCHED (checked) is added only while not
          // suspended.
          oleCmd[0].cmdf = shown | (mySuspendResume.IsSuspended.Value ? 0 : (uint)OLECMDF.OLECMDF_LATCHED);
          if (pOleText != (OLECMDTEXT*)0)
          {
            OleCmdText.SetText(pOleText, "Toggle " + myNameAndVersion.ProductName + " Suspended State");
          }
          return HResults.S_OK;
        }
        pOleText = null;
      }
      // Reached when no command in the batch matched a handled action.
      return HResults.OLECMDERR_E_NOTSUPPORTED;  // Not our command handler(s) to handle this.
    }
  }
}
