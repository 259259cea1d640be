using System;
using System.Collections.Generic;
using System.Windows.Forms;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;

namespace JetBrains.ActionManagement
{
  public interface IActionManager
  {
    /// <summary>
    /// Returns the action instance with the specified action ID. If there is no action 
    /// with the specified action ID, null will be returned.
    /// </summary>    
    /// <returns>
    /// Either an <see cref="IUpdatableAction"/> or an <see cref="IActionGroup"/> instance.
    /// </returns>
    [CanBeNull]
    IActionBase TryGetAction(string actionId);

    /// <summary>
    /// These are typed lookups by ID. TryGetAction is the lookup documented to return null for an
    /// unknown ID.
    /// </summary>
    IUpdatableAction GetUpdatableAction(string actionId);
    IExecutableAction GetExecutableAction(string actionId);
    IActionGroup GetActionGroup(string actionId);

    #region Actions execution and update

    /// <summary>
    /// A null dataContextOverride means no override is given. ExecuteActionIfAvailable returns a
    /// bool, unlike ExecuteActionUnsafe.
    /// </summary>
    void ExecuteActionUnsafe(IExecutableAction action, IDataContext dataContextOverride = null);
    bool ExecuteActionIfAvailable(IExecutableAction action, IDataContext dataContextOverride = null);
    bool ExecuteShortcut(Keys shortcut, bool bIncludeHostActions);
    bool UpdateAction(IUpdatableAction action, IDataContext dataContext = null);

    #endregion

    /// <summary>
    /// Creates an action with the specified parameters and registers it with the
    /// action manager. 
    /// Note that this method is intended primarily for testing purposes. In real code,
    /// actions should be declared in <a>actions.xml</a> files. 
    /// </summary>
    /// <param name="actionId">The unique ID of the new action.</param>
    /// <param name="defaultPresentation">The default presentation info for the action. The
    /// action takes ownership over the presentation, so you should not modify or use it
    /// in any other way after creating an action with it.</param>
    IExecutableAction CreateAction(string actionId, ActionPresentation defaultPresentation);

    /// <summary>
    /// overridenActionId names the action whose handlers seed this one, as described on
    /// IUpdatableAction.OverridenAction.
    /// </summary>
    IActionGroup CreateActionGroup(string actionId, ActionPresentation defaultPresentation, bool isShared,
      bool updatesActionsOnUpdate, string overridenActionId);

    IActionWithGroup CreateActionWithGroup(string actionId, ActionPresentation defaultPresentation, string overridenActionId);

    /// <summary>
    /// Creates a separator item which can be used when constructing manually constructing
    /// action groups.
    /// </summary>
    /// <returns>A separator action instance.</returns>
    ISeparator CreateSeparator();

    /// <summary>
    /// Removes the specified action from the list of available actions.
    /// </summary>
    /// <param name="actionId">Action ID to remove.</param>
    void RemoveAction(string actionId);

    /// <summary>
    /// Removes the specified action from the list of available actions.
    /// </summary>
    /// <param name="action">The action instance to remove.</param>
    void RemoveAction(IUpdatableAction action);

    string GetLocationInMainMenu(IExecutableAction action);
    bool IsActionComboBox(string actionID);
    DataContexts DataContexts { get; }

    /// <summary>
    /// Both groups are required. groupToEmbed is placed inside targetGroup.
    /// </summary>
    void EmbedActionGroup([NotNull] IActionGroup groupToEmbed, [NotNull] IActionGroup targetGroup);

    IList<IActionBase> GetAllActions();
  }

  public interface IActionManagerImpl : IActionManager
  {
    #region registering actions

    /// <summary>
    /// This overload also takes the XML element and ActionsXmlInfo the action is declared from.
    /// </summary>
    IExecutableAction CreateAction(string actionId, ActionPresentation defaultPresentation, string overridenActionId,
      System.Xml.XmlElement element, ActionsXmlInfo info);

    /// <summary>
    /// The group is passed explicitly here, unlike IActionGroup.GetActionIndex.
    /// </summary>
    int GetActionIndex(IActionGroup group, IActionBase action);

    #endregion
  }
}
