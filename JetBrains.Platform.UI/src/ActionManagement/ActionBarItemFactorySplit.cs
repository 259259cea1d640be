/*
 * Turns an IActionWithGroup into a split button, or into a menu item when the parent prefers menu
 * items; other actions yield null.
 */
using JetBrains.UI.ActionSystem.ActionBar;

namespace JetBrains.ActionManagement
{
  internal class ActionBarItemFactorySplit : IActionBarItemFactory
  {
    #region IActionBarItemFactory 

    public IActionBarItem CreateItem(ActionBarManager manager, IActionBar actionBar, IActionItemParent parent, IActionBase action)
    {
      // The cast tests the interface, so this factory accepts any IActionWithGroup it is handed.
      IActionWithGroup split = action as IActionWithGroup;
      if (split == null) return null;
      if (parent.PreferMenuItems)
        return new ActionStripMenuItem(manager, actionBar, split);
      return new ActionStripSplitButton(manager, actionBar, split);
    }

    #endregion
  }
}
