using System.Collections.Generic;
using JetBrains.Annotations;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// oldContents is the list before the change. addedActions and removedActions give the
  /// difference.
  /// </summary>
  public delegate void GroupContentsChangedHandler(IActionGroup group, IActionBase[] oldContents,
                                                   IActionBase[] addedActions, IActionBase[] removedActions);

  /// <summary>
  /// A group is itself an action, so groups can nest inside other groups. A shared group may sit in
  /// several bars at once, so it must not hold per-bar state.
  /// </summary>
  public interface IActionGroup : IUpdatableAction, IActionBase
  {
    /// <summary>
    /// Gets a value indicating whether the group is a shared group, i.e.
    /// identical group instances can be added to action bars and context
    /// menus in different parts of the Studio UI.
    /// </summary>
    bool IsShared { get; }

    /// <summary>
    /// Gets the number of actions in the group.
    /// </summary>
    /// <value>Number of actions in the group.</value>
    int ActionCount { get; }

    /// <summary>
    /// Gets the list of actions in the group.
    /// </summary>
    /// <value>Actions list.</value>
    IList<IActionBase> Actions { get; }

    /// <summary>
    /// Returns the contained action instance at the specified position.
    /// </summary>
    /// <param name="pos">Position of the action to return.</param>
    /// <returns>The action instance.</returns>
    IActionBase GetAction(int pos);

    /// <summary>
    /// Returns the contained action instance with the specified action ID.
    /// </summary>
    /// <param name="actionId">Action ID of the action to return.</param>
    /// <returns>The action instance.</returns>
    IActionBase GetAction(string actionId);

    /// <summary>
    /// Gets the index of an action in the group.
    /// </summary>
    /// <param name="action">The action whose index has to be found.</param>
    /// <returns>The index of the action in the group.</returns>
    int GetActionIndex(IActionBase action);

    /// <summary>
    /// Gets the index of an action in the group.
    /// </summary>
    /// <param name="actionID">The ID of the action whose index has to be found.</param>
    /// <returns>The index of the action in the group.</returns>
    int GetActionIndex(string actionID);

    /// <summary>
    /// These calls change the list that ContentsChanged reports on. pos is an index into Actions,
    /// as for GetAction(int).
    /// </summary>
    void AddAction(IActionBase action);
    void RemoveAction(IActionBase action);
    void InsertAction(int pos, IActionBase action);
    void InsertActions(int pos, IList<IActionBase> actions);

    /// <summary>
    /// Occurs when the contents of the group are changed.
    /// </summary>
    event GroupContentsChangedHandler ContentsChanged;
  }
}
