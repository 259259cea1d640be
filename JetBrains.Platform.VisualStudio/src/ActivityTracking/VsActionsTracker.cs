/*
 * Records Visual Studio commands in activity tracking, skipping commands that map to this
 * product's own updatable actions. The string-based overload builds a CommandID from the GUID text
 * and delegates to the CommandID overload.
 */
using System;
using System.ComponentModel.Design;
using EnvDTE;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.ActivityTrackingNew;
using JetBrains.Util;
using JetBrains.VsIntegration.ActionManagement;
using Microsoft.VisualStudio.Shell.Interop;
using DTEConstants = EnvDTE.Constants;

namespace JetBrains.VsIntegration.ActivityTracking
{
  [ShellComponent]
  public class VsActionsTracker
  {
    private readonly VsActionManager myActionManager;
    private readonly IVsCmdNameMapping myVSCmdNameMapping;
    private readonly IActivityTracking myActivityTracking;

    private void LogEvent(CommandID commandId)
    {
      
      var jetActionID = myActionManager.VsCommandSets.TryGetActionIDByVsCommandID(commandId);
      var jetAction = jetActionID != null ? myActionManager.TryGetAction(jetActionID) as IUpdatableAction : null;
      if (jetAction != null)
      {
        // it is a jetAction, ReSharper will log it
        return;
      }
      try
      {
        // Mapping exceptions are passed to Logger.DropException rather than rethrown, and commands
        // without a name are not tracked.
        var vsCommandName = VsCommandHelpers.TryMapVsCommandIDToVsCommandName(commandId, myVSCmdNameMapping);
        if (vsCommandName != null)
          myActivityTracking.TrackActivity("VsAction", vsCommandName);
      }
      catch (Exception exception)
      {
        Logger.DropException(exception);
      }
    }

    private void LogEvent(string guid, int id, object customIn, object customOut)
    {
      // customIn and customOut are ignored; a malformed GUID string makes new Guid throw inside
      // the lambda, which Logger.Catch wraps.
      Logger.Catch(() => LogEvent(new CommandID(new Guid(guid), id)));
    }
  }
}
