/*
 * Renames the single user-injected settings layer selected in the data context. Update enables the
 * action only when that selection is present. Execute looks the layer up by its identity and
 * prompts for a new name prefilled with the current one. It stores the result only if the prompt
 * is accepted.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.CommonControls.Validation;
using JetBrains.UI.Application;
using JetBrains.UI.CommonDialogs;
using JetBrains.Util;
using JetBrains.Util.Special;

namespace JetBrains.UI.Settings
{
  [ActionHandler]
  public class RenameInjectedLayerAction : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return context.CheckAllNotNull(DataConstants.SingleSelectedUserInjectedSettingsLayer);
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      // The main window is fetched with TryGetComponent and may be null; the other services are
      // fetched with GetComponent.
      var mw = PlatformObsoleteStatics.Instance.TryGetComponent<IMainWindow>();
      var alllayers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
      var product = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>();
      var windowsMessageHook = PlatformObsoleteStatics.Instance.GetComponent<WindowsMessageHookManager>();
      var pageDescriptors = PlatformObsoleteStatics.Instance.GetComponent<FormValidators>();

      var selected = context
        .GetData(DataConstants.SingleSelectedUserInjectedSettingsLayer)
        .IfNotNull(box => box.Value);
      // Execute returns quietly when the context holds no selection at the time it runs.
      if (selected == null)
      {
        return;
      }

      var usfl = alllayers.GetLayerById(selected);

      // The validator returns an error text for an empty name and null otherwise. The using block
      // disposes the prompt whether or not it was accepted.
      using (var dialog =
        new PromptWinForm(mw, "Rename Settings Layer", "Layer Name", usfl.DisplayName.Value,
          s => StringUtil.IsEmpty(s) ? "Layer name must not be empty" : null, product, windowsMessageHook, pageDescriptors))
      {
        if (dialog.ShowDialog())
        {
          usfl.DisplayName.Value = dialog.Value;
        }
      }
    }
  }
}
