/*
 * Action handler that is always enabled. On execution it looks up the SettingsLayersDialogOwner
 * component and shows its dialog with the modality from the data context, or modal when the
 * context supplies none.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.Application;
using JetBrains.Util.dataStructures;

namespace JetBrains.UI.Options
{
  [ActionHandler]
  public class ShowSettingsLayersDialogAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return true;
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var owner = PlatformObsoleteStatics.Instance.GetComponent<SettingsLayersDialogOwner>();
      var modality = (context.GetData(WindowUtil.ShowDialogModality) ?? new Boxed<WindowUtil.Modality>(WindowUtil.Modality.Modal)).Value;
      owner.Show(modality);
    }
  }
}
