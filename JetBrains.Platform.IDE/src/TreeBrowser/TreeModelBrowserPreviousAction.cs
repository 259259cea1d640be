/*
 * Handles the previous-occurrence action through the navigation provider found in the data
 * context. The action is enabled only when a provider exists and reports a previous occurrence,
 * and Execute checks that condition again before moving.
 */
namespace JetBrains.IDE.TreeBrowser
{
  using ActionManagement;
  using Application.DataContext;

  [ActionHandler("TreeModelBrowser.PreviousOccurence")]
  public class TreeModelBrowserPreviousAction : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation,
      DelegateUpdate nextUpdate)
    {
      var provider = context.GetData(TreeModelBrowser.NAVIGATE_OCCURENCE_PROVIDER);
      // A missing provider makes the pattern fail, which disables the action.
      return provider is { PreviousExists: true };
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var navigateCorocuranceProvider = context.GetData(TreeModelBrowser.NAVIGATE_OCCURENCE_PROVIDER);
      if (navigateCorocuranceProvider is { PreviousExists: true })
        navigateCorocuranceProvider.MoveToPreviousOccurence();
    }
  }
}
