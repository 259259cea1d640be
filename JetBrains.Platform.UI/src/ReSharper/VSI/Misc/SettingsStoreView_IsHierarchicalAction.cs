/*
 * Toggles whether the storage view is hierarchical, showing the property's current value as the
 * action's check mark.
 */
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;

namespace JetBrains.ReSharper.VSI.Misc
{
  [ActionHandler]
  public class SettingsStoreView_IsHierarchicalAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var propertyIsHierarchical = context.GetData(StorageView.DataConstants.IsViewHierarchical);
      ((CheckedActionPresentation)presentation).Checked = propertyIsHierarchical != null && propertyIsHierarchical.Value;
      return propertyIsHierarchical != null;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var isViewHierarchical = context.GetData(StorageView.DataConstants.IsViewHierarchical);
      if (isViewHierarchical != null)
      {
        isViewHierarchical.Value = !isViewHierarchical.Value;
      }
    }
  }
}
