/*
 * Asks a yes/no question that names the product, then resets all settings through ResetSettings
 * and reports that they were reset. The action is always enabled.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.UI.Application;
using JetBrains.Util;

namespace JetBrains.UI.Settings
{
  [ActionHandler]
  public class ResetAllSettingsAction : IActionHandler
  {
    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // OR-ing keeps any display styles already set while adding ShowTextAlways.
      presentation.DisplayStyle |= ActionPresentation.DisplayStyles.ShowTextAlways;
      return true;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var reset = PlatformObsoleteStatics.Instance.GetComponent<ResetSettings>();
      var product = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>();
      // Answering No returns before anything is changed; nothing in this action undoes a reset
      // once it runs.
      if (!MessageBox.ShowYesNo(
         string.Format("This will reset all of the {0} settings.\nYou won't be able to undo this operation.\n\nDo you want to continue?", product.ProductName), "Reset All Settings"))
      {
        return;
      }

      reset.ResetAllSettings();
      MessageBox.ShowInfo("The settings have been reset to their factory defaults.", "Reset All Settings");
    }
  }
}
