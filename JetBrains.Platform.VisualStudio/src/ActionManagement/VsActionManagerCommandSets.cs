/*
 * Maps product action IDs to Visual Studio CommandIDs and back, using two sources. The CTO data
 * supplied at construction holds a fixed action table for the actions command set. An in-memory
 * bidirectional map holds runtime entries for the dynamic command set. Lookups by CommandID branch
 * on its Guid to choose the source, while lookups by action ID try the CTO table first and then
 * the runtime map. The Try methods return null on a miss and the other lookups throw
 * InvalidOperationException. Runtime entries exist only between RegisterRuntimeCommand and
 * RevokeRuntimeCommand.
 */
using System;
using System.ComponentModel.Design;
using JetBrains.Annotations;
using JetBrains.Util;
using Microsoft.VisualStudio.Shell.Interop;

namespace JetBrains.VsIntegration.ActionManagement
{
  public class VsActionManagerCommandSets
  {
    /// <summary>
    /// Source of the three command set Guids and of the fixed CTO action table; the constructor
    /// rejects null, so every member can dereference it.
    /// </summary>
    private readonly IVsCtoData myCtoData;

    // Dynamic commands registered at runtime
    private readonly BidirectionalMap<string, int> myMapRuntimeActions = new BidirectionalMap<string, int>();

    public VsActionManagerCommandSets([NotNull] IVsCtoData ctoData)
    {
      if (ctoData == null) throw new ArgumentNullException("ctoData");
      myCtoData = ctoData;
    }

    /// <summary>
    /// Each command set Guid is read from the CTO data on every access rather than being cached
    /// here.
    /// </summary>
    public Guid ActionsCommandSetGuid
    {
      get { return myCtoData.ActionsCommandSetGuid; }
    }

    public Guid DynamicCommandSetGuid
    {
      get { return myCtoData.DynamicCommandSetGuid; }
    }

    public Guid GroupsCommandSetGuid
    {
      get { return myCtoData.GroupsCommandSetGuid; }
    }

    public void ExceptionAddGuids(Exception ex)
    {
    }

    // Map VS Command to ActionID
    // Throw exceptions if not found, since missing CTO actions would really represent a plugin setup problem.
    [NotNull]
    public string GetActionIDByVsCommandID([NotNull] CommandID commandid, IVsCmdNameMapping vsCmdNameMapping)
    {
      // Dispatches on the command's Guid. For example, a dynamic-set command with ID 7 that was
      // registered as "A" returns "A", while an unregistered ID in a known set throws instead of
      // returning null.
      if (commandid.Guid == this.ActionsCommandSetGuid)
      {
        string actionid = TryMap_Cto_CommandToAction(commandid);
        if (actionid == null)
        {
          InvalidOperationException e = new InvalidOperationException(
            string.Format("The Visual Studio command {0} belongs to the product CTO actions command set, but is missing from the CTO commands list.", commandid.ToString().QuoteIfNeeded()));
          throw e;
        }
        return actionid;
      }
      else if (commandid.Guid == this.DynamicCommandSetGuid)
      {
        string actionid = TryMap_Runtime_CommandToAction(commandid);
        if (actionid == null)
        {
          InvalidOperationException e = new InvalidOperationException(
            string.Format("The Visual Studio command {0} belongs to the product runtime actions command set, but is missing from the runtime commands list.", commandid.ToString().QuoteIfNeeded()));
          throw e;
        }
        return actionid;
      }
      else if (commandid.Guid == this.GroupsCommandSetGuid)
      {
        // The groups set is recognised but holds groups rather than actions, so it is refused
        // rather than treated as unknown.
        InvalidOperationException e = new InvalidOperationException(
          string.Format("The Visual Studio command {0} belongs to the product command groups command set, which cannot be queried with this method.", commandid.ToString().QuoteIfNeeded()));
        throw e;
      }
      else
      {
        InvalidOperationException e = new InvalidOperationException(
          string.Format("The Visual Studio command {0} belongs to an unidentified command set.", commandid.ToString().QuoteIfNeeded()));
        throw e;
      }
    }

    // Inverse of GetActionIDByVsCommandID.  CTO commands are tested first.
    [NotNull]
    public CommandID GetVsCommandIDByActionID([NotNull] string actionID)
    {
      if (actionID == null) throw new ArgumentNullException("actionID");

      // CTO mappings take precedence over runtime ones; only a miss in both sources throws.
      CommandID result = TryGetVsCommandIDByActionID(actionID);
      if (result == null)
      {
        InvalidOperationException e = new InvalidOperationException(
          string.Format("The product command {0} is not a CTO or runtime Visual Studio command.", actionID.QuoteIfNeeded()));
        throw e;
      }
      return result;
    }

    public bool IsAuxiliaryCommand([NotNull] CommandID commandid)
    {
      // Commands from any other set are never auxiliary, and CTO commands missing from the table
      // give false rather than throwing.
      if (commandid.Guid != this.ActionsCommandSetGuid)
        return false;

      VsCtoActionData ctoActionData = myCtoData.TryGetActionDataByVsCommandID(commandid);
      return ctoActionData != null && ctoActionData.IsAuxiliaryCommand;
    }

    public bool IsCtoAction([NotNull] string actionid)
    {
      if (actionid == null) throw new ArgumentNullException("actionid");

      return TryMap_Cto_ActionToCommand(actionid) != null;
    }

    public bool IsCtoVsCommand([NotNull] CommandID commandid)
    {
      if (commandid == null) throw new ArgumentNullException("commandid");
      // The Guid test comes first, so the CTO table is consulted only for commands in the actions
      // set.
      return commandid.Guid == this.ActionsCommandSetGuid && (TryMap_Cto_CommandToAction(commandid) != null);
    }

    public bool IsProductCommandSet([NotNull] CommandID commandid)
    {
      if (commandid == null) throw new ArgumentNullException("commandid");
      // The groups command set is deliberately not counted here, only the actions set and the
      // dynamic set.
      return commandid.Guid == this.ActionsCommandSetGuid || commandid.Guid == this.DynamicCommandSetGuid;
    }

    public bool IsProductRuntimeAction([NotNull] string actionid)
    {
      if (actionid == null) throw new ArgumentNullException("actionid");

      return TryMap_Runtime_ActionToCommand(actionid) != null;
    }

    public bool IsProductRuntimeCommandSet([NotNull] CommandID commandid)
    {
      if (commandid == null) throw new ArgumentNullException("commandid");
      return commandid.Guid == this.DynamicCommandSetGuid;
    }

    public void RegisterRuntimeCommand([NotNull] string actionid, [NotNull] CommandID commandid)
    {
      if (actionid == null) throw new ArgumentNullException("actionid");
      if (commandid == null) throw new ArgumentNullException("commandid");

      // Only dynamic-set commands can be registered; this check also keeps
      // TryMap_Runtime_CommandToAction below from throwing.
      if (commandid.Guid != this.DynamicCommandSetGuid)
      {
        InvalidOperationException e = new InvalidOperationException("The VS Command ID does not belong to the dynamic command set.");
        throw e;
      }

      Logger.LogMessage("[RegisterRuntimeCommand] {0} - {1}.", actionid.QuoteIfNeeded(), commandid.ToString().QuoteIfNeeded());

      // Collects every existing mapping that could clash: the action in the CTO table, the action
      // in the runtime map, and the command number in the runtime map.
      CommandID ctocmd = TryMap_Cto_ActionToCommand(actionid);
      CommandID runtimecmd = TryMap_Runtime_ActionToCommand(actionid);

      string ctoactionid = null;
      string mappedactionid = TryMap_Runtime_CommandToAction(commandid);

      // Check for consistency with existing mapping, and ignore
      if (ctocmd == null && ctoactionid == null && commandid.Equals(runtimecmd) && mappedactionid == actionid)
        return;

      // Any other overlap throws. For example, with "A"→7 present, registering "B"→7 finds
      // mappedactionid "A", and registering "A"→8 finds runtimecmd set.
      if (ctocmd != null || runtimecmd != null || ctoactionid != null || mappedactionid != null)
      {
        InvalidOperationException e = new InvalidOperationException("Cannot register a runtime command because it conflicts with an existing mapping.");
        throw e;
      }

      // Only the integer ID goes into the map, because the Guid is fixed by the check above.
      myMapRuntimeActions.Add(actionid, commandid.ID);
    }

    public void RevokeRuntimeCommand([NotNull] string actionid)
    {
      if (actionid == null) throw new ArgumentNullException("actionid");

      // Revoking an action that is not in the runtime map throws, so a second revoke fails; CTO
      // actions can never be revoked here.
      if (!myMapRuntimeActions.ContainsLeft(actionid))
      {
        InvalidOperationException e = new InvalidOperationException("Cannot revoke a runtime command because there are no runtime mappings for it.");
        throw e;
      }

      myMapRuntimeActions.RemoveLeft(actionid);
    }

    [CanBeNull]
    public string TryGetActionIDByVsCommandID([NotNull] CommandID commandid)
    {
      // Unlike GetActionIDByVsCommandID, this returns null for the groups set and for unknown
      // sets. The Guid test also keeps the runtime helper from throwing.
      if (commandid.Guid == this.ActionsCommandSetGuid)
      {
        return TryMap_Cto_CommandToAction(commandid);

      }
      else if (commandid.Guid == this.DynamicCommandSetGuid)
      {
        return TryMap_Runtime_CommandToAction(commandid);
      }
      else
      {
        return null;
      }
    }

    [CanBeNull]
    public CommandID TryGetVsCommandIDByActionID([NotNull] string actionID)
    {
      // CTO table first and runtime map second, the same order that GetVsCommandIDByActionID
      // relies on.
      return TryMap_Cto_ActionToCommand(actionID) ?? TryMap_Runtime_ActionToCommand(actionID);
    }

    [CanBeNull]
    private CommandID TryMap_Cto_ActionToCommand([NotNull] string actionID)
    {
      return this.myCtoData.TryGetVsCommandIDByActionID(actionID);
    }

    [CanBeNull]
    private string TryMap_Cto_CommandToAction([NotNull] CommandID commandid)
    {
      // Looks up the full CommandID in the CTO table and returns only the action's ID.
      VsCtoActionData ctoActionData = this.myCtoData.TryGetActionDataByVsCommandID(commandid);
      return ctoActionData == null ? null : ctoActionData.ID;
    }

    [CanBeNull]
    private CommandID TryMap_Runtime_ActionToCommand([NotNull] string actionID)
    {
      if (actionID == null) throw new ArgumentNullException("actionID");

      int commandId;
      // Rebuilds a full CommandID by pairing the stored number with the dynamic set Guid.
      if (this.myMapRuntimeActions.TryGetRightByLeft(actionID, out commandId))
        return new CommandID(this.DynamicCommandSetGuid, commandId);
      else
        return null;
    }

    [CanBeNull]
    private string TryMap_Runtime_CommandToAction([NotNull] CommandID commandid)
    {
      if (commandid == null) throw new ArgumentNullException("commandid");

      // Callers must pass only dynamic-set commands; every public caller tests the Guid before
      // calling this.
      if (commandid.Guid != this.DynamicCommandSetGuid)
      {
        InvalidOperationException e = new InvalidOperationException("The VS Command ID does not belong to the dynamic command set.");
        throw e;
      }

      string actionid;
      // The bool result of the lookup is ignored and the out value is returned; callers read null
      // as "no runtime action for this number".
      myMapRuntimeActions.TryGetLeftByRight(commandid.ID, out actionid);
      return actionid;
    }
  }
}
