/*
 * Copies the disk file path of the single selected settings layer to the clipboard. Update enables
 * the action only when the layer's metadata carries a non-empty path.
 */
using JetBrains.Application.Settings.UserInterface;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.DataContext;
using JetBrains.Util;
using Forms = System.Windows.Forms;

namespace JetBrains.UI.Settings
{
  [ActionHandler]
  public class CopySettingsLayerDiskFilePathAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var layerman = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();

      var dataLayerId = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);

      // With no single selected layer, the action is unavailable.
      if (dataLayerId == null)
        return false;

      var dataLayer = layerman.GetLayerById(dataLayerId);

      FileSystemPath path = dataLayer.Metadata.TryGet<FileSystemPath>(UserFriendlySettingsLayers.DiskFilePath);

      return !path.IsNullOrEmpty();
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var layerman = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();

      var dataLayerId = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);

      if (dataLayerId == null)
        return;

      var dataLayer = layerman.GetLayerById(dataLayerId);

      FileSystemPath path = dataLayer.Metadata.TryGet<FileSystemPath>(UserFriendlySettingsLayers.DiskFilePath);

      // A missing path falls back to FileSystemPath.Empty, so the clipboard gets its full path
      // instead of a null dereference.
      Forms::Clipboard.SetText((path ?? FileSystemPath.Empty).FullPath);
    }
  }
}
