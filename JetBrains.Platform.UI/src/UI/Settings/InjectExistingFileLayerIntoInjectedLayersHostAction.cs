/*
 * Lets the user pick an existing settings file and add it as a file layer under the selected
 * injected-layers host. Update reports the action as available only when the data context carries
 * that host. Execute gets the FileInjectedLayers component and checks the selection. It then shows
 * an open dialog, refuses a file already injected into that host, and finally injects the chosen
 * path.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.Application.Settings.UserInterface.FileInjectedLayers;
using static JetBrains.Application.Settings.UserInterface.UserFriendlySettingsLayer;
using JetBrains.Util;
using Microsoft.Win32;

namespace JetBrains.UI.Settings
{
  [ActionHandler]
  public class InjectExistingFileLayerIntoInjectedLayersHostAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // ShowTextAlways is OR-ed in, so any display style flags already set are kept.
      presentation.DisplayStyle |= ActionPresentation.DisplayStyles.ShowTextAlways;
      return context.CheckAllNotNull(DataConstants.InjectedLayersHost_IncludingHostItself);
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      FileInjectedLayers fileInjectedLayers = PlatformObsoleteStatics.Instance.GetComponent<FileInjectedLayers>();
      var group = context.GetData(DataConstants.InjectedLayersHost_IncludingHostItself);
      // Execute reads the host again and also rejects a group whose Value is null, showing an
      // error instead of continuing.
      if (group == null || group.Value == null)
      {
        MessageBox.ShowError("There is no group selected to add the new file layer into.");
        return;
      }

      var dlg = new OpenFileDialog {AddExtension = true, Filter = "Settings Files (*.DotSettings)|*.DotSettings|All Files|*.*"};
      // ShowDialog returns a nullable bool, so cancel or null ends the action without a message.
      if (dlg.ShowDialog() != true)
        return;
      var path = new FileSystemPath(dlg.FileName);
      if (fileInjectedLayers.IsLayerInjected(group.Value, path)) {
        MessageBox.ShowError("This file is already added as a settings layer.");
        return;
      }
      fileInjectedLayers.InjectLayer(group.Value, path);
    }
  }
}
