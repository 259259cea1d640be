/*
 * Shows offline help through the HelpSystem component; Update checks once whether the offline help
 * file is present and caches the answer for the handler's lifetime.
 */
using JetBrains.Application;
using JetBrains.ActionManagement;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.UI.Application;

namespace JetBrains.UI.ActionSystem.Actions
{
  [ActionHandler]
  class ShowOfflineHelpAction : IActionHandler
  {
    private bool? myFileExists;

    void IActionHandler.Execute(JetBrains.Application.DataContext.IDataContext context, DelegateExecute nextExecute)
    {
      PlatformObsoleteStatics.Instance.GetComponent<HelpSystem>().ShowOfflineHelp();
    }

    bool IActionHandler.Update(JetBrains.Application.DataContext.IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      if (myFileExists == null)
      {
        // Set to false before the probe, so if IsOfflineHelpFilePresent throws, later updates
        // treat the file as missing instead of probing again.
        myFileExists = false;
        myFileExists = PlatformObsoleteStatics.Instance.GetComponent<HelpSystem>().IsOfflineHelpFilePresent();
      }
      if (!myFileExists.Value)
      {
        // Without the file, the action is disabled, relabelled, and visible only in internal mode.
        presentation.Visible = PlatformObsoleteStatics.Instance.GetComponent<ProductConfigurations>().IsInternalMode();
        presentation.Text = "Local Help Unavailable";
        return false;
      }
      return true;
    }

  }
}
