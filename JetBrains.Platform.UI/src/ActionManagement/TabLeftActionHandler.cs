/*
 * Declares a handler for the TabLeft action that is never enabled: Update returns false on every
 * call, and Execute only logs an error if it is reached anyway.
 */
using JetBrains.Application.DataContext;

namespace JetBrains.ActionManagement
{
  [ActionHandler]
  public class TabLeftActionHandler : IActionHandler
  {
    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      Util.Logger.LogError("TabLeft execute should never be called.");
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return false;
    }
    

    public const string ACTION_ID = "TabLeft";
  }
}
