/*
 * Opens the reset-settings dialog for the settings layers selected in the data context. It is
 * enabled only when that selection exists. Execute hands the selection and a modality to
 * ResetSettingsDialogOwner.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.Application;
using JetBrains.Util;
using JetBrains.Util.dataStructures;

namespace JetBrains.UI.Settings
{
  [ActionHandler]
  public class ResetSelectedSettingsLayersAction : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      presentation.DisplayStyle |= ActionPresentation.DisplayStyles.ShowTextAlways;
      return context.CheckAllNotNull(DataConstants.SelectedUserFriendlySettingsLayers);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var owner = PlatformObsoleteStatics.Instance.GetComponent<ResetSettingsDialogOwner>();
      var selecteds = context.GetData(DataConstants.SelectedUserFriendlySettingsLayers);
      // An empty selection is ignored, just like a missing one.
      if (selecteds == null || selecteds.IsEmpty()) return;
      // When the context supplies no modality, the dialog is shown modally.
      var modality = (context.GetData(WindowUtil.ShowDialogModality) ??
                      new Boxed<WindowUtil.Modality>(WindowUtil.Modality.Modal)).Value;
      owner.Show(modality, selecteds);
    }
  }
}
