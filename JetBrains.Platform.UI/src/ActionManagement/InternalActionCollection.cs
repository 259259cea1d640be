/*
 * An action collection that mirrors removals from a parent collection: while the lifetime lasts,
 * any action removed from the parent is also removed here.
 */
using System.Collections.Generic;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.ActionManagement
{
  public class InternalActionCollection : ActionCollection
  {
    public InternalActionCollection(Lifetime lifetime, [NotNull] IActionCollection actionCollection)
    {
      lifetime.AddBracket(
        () => actionCollection.ActionRemoved += OnActionRemoved,
        () => actionCollection.ActionRemoved -= OnActionRemoved);
    }

    private void OnActionRemoved(IActionBase[] oldActions, IActionBase action)
    {
      // Propagate actions removed from parent collection to the child
      RemoveAction(action);
    }

    /// <summary>
    /// Places actions[0] at pos, actions[1] at pos + 1 and so on, keeping their given order.
    /// </summary>
    public void InsertActions(int pos, IList<IActionBase> actions)
    {
      for (int i = 0; i < actions.Count; i++)
      {
        InsertAction(pos + i, actions[i]);
      }
    }
  }
}
