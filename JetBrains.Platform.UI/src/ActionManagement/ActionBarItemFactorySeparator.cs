/*
 * Turns a Separator action into an ActionStripSeparator whatever the parent prefers, and returns
 * null for any other action.
 */
namespace JetBrains.ActionManagement
{
  internal class ActionBarItemFactorySeparator : IActionBarItemFactory
  {
    #region IActionBarItemFactory 

    public IActionBarItem CreateItem(ActionBarManager manager, IActionBar actionBar, IActionItemParent parent, IActionBase action)
    {
      var separator = action as Separator;
      if (separator == null) return null;
      return new ActionStripSeparator(manager, actionBar, separator);
    }

    #endregion
  }
}
