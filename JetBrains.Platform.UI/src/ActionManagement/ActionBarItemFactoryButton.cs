/*
 * Turns an UpdatableAction into a toolbar button, or into a menu item when the parent prefers menu
 * items; any other action yields null.
 */
using JetBrains.UI.ActionSystem.ActionBar;

namespace JetBrains.ActionManagement
{
  internal class ActionBarItemFactoryButton : IActionBarItemFactory
  {
    #region IActionBarItemFactory 

    public IActionBarItem CreateItem(ActionBarManager manager, IActionBar actionBar, IActionItemParent parent, IActionBase action)
    {
      UpdatableAction updateableAction = action as UpdatableAction;
      // Null tells ActionBarManager.CreateItem to log the action and skip it.
      if (updateableAction == null)
        return null;

      if (parent.PreferMenuItems)
        return new ActionStripMenuItem(manager, actionBar, updateableAction);
      return new ActionStripButton(manager, actionBar, updateableAction);
    }

    #endregion
  }
}
