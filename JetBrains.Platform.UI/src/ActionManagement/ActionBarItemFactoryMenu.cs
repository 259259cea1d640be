/*
 * Turns an ActionGroup into a drop-down button, or into a menu item when the parent prefers menu
 * items; other actions yield null.
 */
using JetBrains.UI.ActionSystem.ActionBar;

namespace JetBrains.ActionManagement
{
  internal class ActionBarItemFactoryMenu : IActionBarItemFactory
  {
    #region IActionBarItemFactory 

    public IActionBarItem CreateItem(ActionBarManager manager, IActionBar actionBar, IActionItemParent parent, IActionBase action)
    {
      ActionGroup group = action as ActionGroup;
      // On null, ActionBarManager.CreateItem logs a failure and skips the action.
      if (group == null)
        return null;
      if (parent.PreferMenuItems)
        return new ActionStripMenuItem(manager, actionBar, group);
      return new ActionStripDropDownButton(manager, actionBar, group);
    }

    #endregion
  }
}
