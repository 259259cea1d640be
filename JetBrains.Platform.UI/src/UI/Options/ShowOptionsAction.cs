/*
 * Handles the show-options action by opening the options dialog. It reads the modality, an
 * optional page ID and an optional settings layer from the data context.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.UI.Application;
using JetBrains.Util.dataStructures;
namespace JetBrains.UI.Options
{
  [ActionHandler]
  public class ShowOptionsAction : IActionHandler
  {
    /// <summary>
    /// Callers put these constants into the data context to choose the page and layer to open.
    /// </summary>
    public static readonly DataConstant<string> ShowOptionsPage = new DataConstant<string>("ShowOptionsPage");

    public static readonly DataConstant<JetBrains.Application.Settings.UserInterface.UserFriendlySettingsLayer.Identity> ShowOptionsForLayer
      = new DataConstant<JetBrains.Application.Settings.UserInterface.UserFriendlySettingsLayer.Identity>("ShowOptionsForLayer");

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      OptionsDialogOwner OptionsDialogOwner = PlatformObsoleteStatics.Instance.GetComponent<OptionsDialogOwner>();
      // Falls back to a modal dialog when the context supplies no modality.
      var modal = context.GetData(WindowUtil.ShowDialogModality) ?? new Boxed<WindowUtil.Modality>(WindowUtil.Modality.Modal);
      var optionsPageToShow = context.GetData(ShowOptionsPage);
      var optionsForLayer = context.GetData(ShowOptionsForLayer);
      OptionsDialogOwner.Show(modal.Value, optionsPageToShow, optionsForLayer);
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // The action is always reported as enabled, and nextUpdate is never called.
      return true;
    }

  }
}
