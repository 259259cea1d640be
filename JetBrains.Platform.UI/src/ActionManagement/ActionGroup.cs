/*
 * Keeps an ordered collection of actions under one id and reports each change through
 * ContentsChanged. Every member except IsShared forwards to an InternalActionCollection made with
 * the group's lifetime and action manager. Its ActionAdded and ActionRemoved events each carry the
 * contents before the change and one action; the constructor turns them into ContentsChanged
 * calls. The group also gets the enabled default handler, so it shows as available even when no
 * handler of its own is added.
 */
using System.Collections.Generic;
using JetBrains.Application;
using JetBrains.DataFlow;

namespace JetBrains.ActionManagement
{
  /// <summary>
  /// A group of actions. An action removed from the action manager leaves the group too.
  /// </summary>
  public class ActionGroup : UpdatableAction, IActionGroup
  {
    /// <summary>
    /// One shared empty array stands for the side of a change that has no actions, so an addition
    /// passes it as the removed list and a removal passes it as the added list.
    /// </summary>
    private static readonly IActionBase[] ourNoActions = new IActionBase[0];

    private readonly InternalActionCollection myActions;
    private readonly bool myIsShared;

    public ActionGroup(Lifetime lifetime, ActionManager actionManager, string id, ActionPresentation defaultPresentation, bool isShared, IShellLocks shellLocks)
      : base(id, defaultPresentation, shellLocks)
    {
      myIsShared = isShared;
      myActions = new InternalActionCollection(lifetime, actionManager);
      // The collection hands over the contents as they were before the change. The single action
      // is wrapped in a one-element array.
      myActions.ActionAdded += (oldActions, action) => OnContentsChanged(oldActions, new[] {action}, ourNoActions);
      myActions.ActionRemoved += (oldActions, action) => OnContentsChanged(oldActions, ourNoActions, new[] {action});

      // With no handler of its own a group is shown and enabled.
      AddHandler(lifetime, DefaultActionHandler.InstanceEnabled);
    }

    public event GroupContentsChangedHandler ContentsChanged;

    /// <summary>
    /// The event is read into a local before the null check, so a handler that unsubscribes between
    /// the check and the call cannot cause a null reference.
    /// </summary>
    private void OnContentsChanged(IActionBase[] oldContents, IActionBase[] addedActions, IActionBase[] removedActions)
    {
      var handler = ContentsChanged;
      if (handler != null)
        handler(this, oldContents, addedActions, removedActions);
    }

    /// <summary>
    /// Fixed at construction and never changed by the group.
    /// </summary>
    public bool IsShared
    {
      get { return myIsShared; }
    }

    public int ActionCount
    {
      get { return myActions.Count; }
    }

    public IList<IActionBase> Actions
    {
      get { return myActions.Actions; }
    }

    public IActionBase GetAction(int pos)
    {
      return myActions[pos];
    }

    public IActionBase GetAction(string actionId)
    {
      return myActions[actionId];
    }

    public int GetActionIndex(IActionBase action)
    {
      return myActions.FindAction(action);
    }

    public int GetActionIndex(string actionID)
    {
      return myActions.FindAction(actionID);
    }

    public void AddAction(IActionBase action)
    {
      myActions.AddAction(action);
    }

    public void RemoveAction(IActionBase action)
    {
      myActions.RemoveAction(action);
    }

    public void InsertAction(int pos, IActionBase action)
    {
      myActions.InsertAction(pos, action);
    }

    public void InsertActions(int pos, IList<IActionBase> actions)
    {
      myActions.InsertActions(pos, actions);
    }
  }
}
