/*
 * Two toolbar action handlers for the settings layers dialog, add layer and import from. Each
 * Update makes the action show its text and returns true without calling nextUpdate. Each Execute
 * is empty and does not call nextExecute.
 */
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;

namespace JetBrains.UI.Settings
{
  [ActionHandler]
  public class SettingsLayersDialogToolbar_AddLayerAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // The compound OR keeps display flags already set and adds ShowTextAlways.
      presentation.DisplayStyle |= ActionPresentation.DisplayStyles.ShowTextAlways;

      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
    }
  }

  [ActionHandler]
  public class SettingsLayersDialogToolbar_ImportFromAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      presentation.DisplayStyle |= ActionPresentation.DisplayStyles.ShowTextAlways;

      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
    }
  }
}
