/*
 * Exports one selected settings layer to a file the user chooses. Update enables the action only
 * when exactly one layer is selected, and Execute builds a settings source model aimed at that
 * layer of the settings store. It then shows a copy-settings dialog over that source, asks for a
 * target path in a save dialog, and writes the result with WriteToFile. All models are tied to one
 * lifetime that ends when the lambda returns, on every path, including cancellation.
 */
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Options.OptionsDialog2;
using JetBrains.UI.Resources;
using JetBrains.UI.src.Settings.ImportExport.Model;
using JetBrains.Util;
using Microsoft.Win32;
using System.Windows.Interop;

namespace JetBrains.UI.Settings
{
  [ActionHandler()]
  public class ExportSettingsToFileAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      // Adds the always-show-text display style on every update, whether or not the action ends up
      // enabled.
      presentation.DisplayStyle |= ActionPresentation.DisplayStyles.ShowTextAlways;
      return context.CheckAllNotNull(DataConstants.SingleSelectedUserFriendlySettingsLayer);
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var layers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
      var product = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>();
      var webProxySettingsReader = PlatformObsoleteStatics.Instance.GetComponent<WebProxySettingsReader>();
      var threading = PlatformObsoleteStatics.Instance.GetComponent<IThreading>();
      
      var selected = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);
      // No selected layer id means nothing to export, so Execute returns before any dialog opens.
      if (selected == null)
        return;

      var layer = layers.GetLayerById(selected);
      Lifetimes.Using(
        lifetime =>
          {
            // Create the File settings source model, making sure to select the correct layer of the Store settings source.
            var fileStorageSource = new SettingsSourceModel(lifetime, layers.SettingsStore, webProxySettingsReader);
            // The source reads from the settings store, and its selected store is the available
            // store whose id matches the selected layer.
            fileStorageSource.SelectedSource.Value = SettingsSourceModel.SourceKind.Store;
            fileStorageSource.Store.SelectedStore.Value = fileStorageSource.Store.AvailableStores.GetLayerById(selected);
            fileStorageSource.Store.IsReadingDefaultsFromSource.Value = false;

            // The false passed here is the one argument that differs from the import handler,
            // which passes true.
            var settingsDialogModel = new CopySettingsDialogModel(lifetime, fileStorageSource, false, threading, webProxySettingsReader);
            var copyDialog = new CopySettingsDialog();
            var copyDialogModel = new CopySettingsDialogUidata(lifetime, settingsDialogModel, "Export To File", layer.Name + " → File", OptionsThemedIcons.ExportLayerLarge.Id);
            copyDialog.DataContext = copyDialogModel;

            copyDialog.Owner = WindowUtil.GetActiveWindow();
            copyDialog.Icon = product.ProductIcon.ToAvalonImageSource();

            // GetValueOrDefault turns a cancelled (false) or null result into false, so anything
            // but explicit confirmation stops the export.
            if (!copyDialog.ShowDialog().GetValueOrDefault())
              return;

            // User selects file
            var saveFileDialog = new SaveFileDialog();
            // The first filter entry limits the dialog to .DotSettings files, and a second entry
            // allows any file.
            saveFileDialog.Filter = "Settings Files (*.DotSettings)|*.DotSettings|All Files|*.*";
            if (!saveFileDialog.ShowDialog().GetValueOrDefault())
              return;

            // and export
            copyDialogModel.WriteToFile(new FileSystemPath(saveFileDialog.FileName));
          });
    }
  }
}
