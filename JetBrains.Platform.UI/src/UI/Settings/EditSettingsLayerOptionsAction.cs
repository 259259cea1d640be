/*
 * Action handler that opens the options dialog for the single selected settings layer. Update
 * always shows the action's text and enables it only when a single layer resolves from the
 * context. Execute reads the dialog modality, defaulting to modal, and an optional page id from
 * the context, then passes both with the layer to OptionsDialogOwner.Show.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings;
using JetBrains.UI.Application;
using JetBrains.UI.Options;
using JetBrains.Util.dataStructures;

namespace JetBrains.UI.Settings {
  [ActionHandler]
  public class EditSettingsLayerOptionsAction : IActionHandler {
    /// <summary>
    /// Reuses ShowOptionsAction's constant, so a context supplying a page for that action supplies
    /// it here too.
    /// </summary>
    public static readonly DataConstant<string> ShowOptionsPage = JetBrains.UI.Options.ShowOptionsAction.ShowOptionsPage;

    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate) {
      presentation.DisplayStyle |= ActionPresentation.DisplayStyles.ShowTextAlways;
      return context.CheckAllNotNull(DataConstants.SingleSelectedUserFriendlySettingsLayer);
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute) {
      JetBrains.Application.Settings.UserInterface.UserFriendlySettingsLayer.Identity selection = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);
      if (selection == null) return;

      var options = PlatformObsoleteStatics.Instance.GetComponent<OptionsDialogOwner>();
      var modality = context.GetData(WindowUtil.ShowDialogModality) ?? new Boxed<WindowUtil.Modality>(WindowUtil.Modality.Modal);
      // May be null, in which case the page choice is left to Show.
      string page = context.GetData(ShowOptionsPage);
      options.Show(modality.Value, page, selection);
    }
  }
}
