/*
 * Moves to the next occurrence in a tree browser through the navigation provider published in the
 * data context, and enables the action only while that provider reports a further occurrence.
 */
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;

namespace JetBrains.IDE.TreeBrowser
{
  [ActionHandler("TreeModelBrowser.NextOccurence")]
  public class TreeModelBrowserNextAction : IActionHandler
  {
    public bool Update([NotNull] IDataContext context, [NotNull] ActionPresentation presentation,
                       [NotNull] DelegateUpdate nextUpdate)
    {
      INavigateOccurenceProvider navigateOccurenceProvider = context.GetData(TreeModelBrowser.NAVIGATE_OCCURENCE_PROVIDER);
      // Returns false both when no provider is available and when its NextExists is false.
      return navigateOccurenceProvider != null && navigateOccurenceProvider.NextExists;
    }

    public void Execute([NotNull] IDataContext context, [NotNull] DelegateExecute nextExecute)
    {
      INavigateOccurenceProvider navigateOccurenceProvider = context.GetData(TreeModelBrowser.NAVIGATE_OCCURENCE_PROVIDER);
      // Repeats the Update test so that Execute does nothing if the provider is gone or NextExists
      // has become false.
      if (navigateOccurenceProvider != null && navigateOccurenceProvider.NextExists)
        navigateOccurenceProvider.MoveToNextOccurence();
    }
  }
}
