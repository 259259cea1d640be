/*
 * Opens Windows Explorer at the disk file of the single selected settings layer. Update and
 * Execute both read the file path from the layer's metadata, and the action is available only when
 * that path is non-empty.
 */
using System.Diagnostics;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Util;

namespace JetBrains.UI.Settings
{
  [ActionHandler]
  public class OpenSettingsLayerContainingFolderAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var layerman = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();

      var dataLayerId  = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);

      if (dataLayerId == null) 
        return false;

      var dataLayer = layerman.GetLayerById(dataLayerId);

      FileSystemPath path = dataLayer.Metadata.TryGet<FileSystemPath>(UserFriendlySettingsLayers.DiskFilePath);

      return !path.IsNullOrEmpty();
    }
    
    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var layerman = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();

      var dataLayerId  = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);

      if (dataLayerId == null)
        return;

      var dataLayer = layerman.GetLayerById(dataLayerId);

      FileSystemPath path = dataLayer.Metadata.TryGet<FileSystemPath>(UserFriendlySettingsLayers.DiskFilePath);

      if (path.IsNullOrEmpty())
        return;

      // If the file exists, Explorer is started with /select so the file is highlighted in its
      // folder. Otherwise only the containing directory is opened.
      var pci = new ProcessStartInfo("explorer.exe", 
        path.ExistsFile 
          ? string.Format("/select,\"{0}\"", path) 
          : string.Format("\"{0}\"", path.Directory));
      
      // Only the Process handle is released here; Explorer itself keeps running.
      using (Process.Start(pci)) {}
    }
  }
}
