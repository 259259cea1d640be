using System;
using System.ComponentModel.Design;
using JetBrains.Annotations;

namespace JetBrains.VsIntegration.ActionManagement
{
  /// <summary>
  /// The product's command table data: the GUIDs of its command sets and the map between its actions and their IDE command IDs.
  /// </summary>
  public interface IVsCtoData
  {
    /// <summary>The command set of the product's actions.</summary>
    Guid ActionsCommandSetGuid { get; }

    /// <summary>The command set of the product's menu groups.</summary>
    Guid GroupsCommandSetGuid { get; }

    /// <summary>The command set of the product's dynamic commands.</summary>
    Guid DynamicCommandSetGuid { get; }

    /// <summary>
    /// The action behind the IDE command, Null if the command is none of the product's actions.
    /// </summary>
    [CanBeNull]
    VsCtoActionData TryGetActionDataByVsCommandID([NotNull] CommandID commandID);

    /// <summary>
    /// The IDE command of the action, Null if the action has no command.
    /// </summary>
    [CanBeNull]
    CommandID TryGetVsCommandIDByActionID([NotNull] string actionID);
  }
}
