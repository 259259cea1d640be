/*
 * Imports settings from a user-entered URI into one selected settings layer. Update enables the
 * action only when exactly one layer is selected. Execute first prompts for the URI, checking it
 * with a validator. It then builds a settings source of the file-storage kind whose file name is
 * that URI, and shows a copy-settings dialog. Only if the user confirms that dialog does
 * WriteToLayer copy the settings into the selected layer. The models share one lifetime that ends
 * when the lambda returns, whether or not anything was written.
 */
using System;
using JetBrains.ActionManagement;
using JetBrains.Application;
using JetBrains.Application.Communication;
using JetBrains.Application.DataContext;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.CommonControls.Validation;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.CommonDialogs;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Options.OptionsDialog2;
using JetBrains.UI.Resources;
using JetBrains.UI.src.Settings.ImportExport.Model;
using JetBrains.Util;
using System.Windows.Interop;

namespace JetBrains.UI.Settings
{
  [ActionHandler()]
  public class ImportSettingsFromUrlAction : IActionHandler
  {
    bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      return context.CheckAllNotNull(DataConstants.SingleSelectedUserFriendlySettingsLayer);
    }

    void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var layers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
      var myProduct = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>();
      var myWebProxySettingsReader = PlatformObsoleteStatics.Instance.GetComponent<WebProxySettingsReader>();
      var myThreading = PlatformObsoleteStatics.Instance.GetComponent<IThreading>();
      var windowsMessageHookManager = PlatformObsoleteStatics.Instance.GetComponent<WindowsMessageHookManager>();
      var formValidators = PlatformObsoleteStatics.Instance.GetComponent<FormValidators>();

      var selected = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);
      if (selected == null)
        return;

      // Returns an error message for invalid input and null when the text is acceptable. Empty
      // text and text that Uri.TryCreate cannot parse as an absolute URI each get their own
      // message; "settings.xml" is rejected as relative.
      Func<string, string> validator = s =>
        {
          if (StringUtil.IsEmpty(s))
            return "URI cannot be empty.";
          Uri parsed;
          if (!Uri.TryCreate(s, UriKind.Absolute, out parsed))
            return "This text could not be parsed as a valid URI.";
          return null;
        };

      Uri uri;
      using (
        var promptForm = new PromptWinForm(null, "Import Settings From URI", "URI:", "", validator, myProduct, windowsMessageHookManager, formValidators)
        )
      {
        // Cancelling the prompt ends the import before any settings model is created.
        if (!promptForm.ShowDialog())
          return;

        // Parses the entered text as an absolute URI, the same form the validator checked, and
        // reads it before the using block disposes the form.
        uri = new Uri(promptForm.Value, UriKind.Absolute);
      }

      Lifetimes.Using(
        lifetime =>
          {
            // Create the File settings source model and set it at the URI. One settings layer to rule them all
            var uriSource = new SettingsSourceModel(lifetime, layers.SettingsStore, myWebProxySettingsReader);
            uriSource.SelectedSource.Value = SettingsSourceModel.SourceKind.FileStorage;
            // OriginalString keeps the text as entered, so the file-storage source gets the URI
            // exactly as typed, not a normalized form.
            uriSource.FileStorage.FileStorageFilename.Value = uri.OriginalString;
            
            var settingsDialogModel = new CopySettingsDialogModel(lifetime, uriSource, true, myThreading, myWebProxySettingsReader);

            // The target layer is looked up inside the lifetime, from the id read before the
            // prompt.
            var importLayer = layers.GetLayerById(selected);
            var copyDialogModel = new CopySettingsDialogUidata(lifetime, settingsDialogModel, "Import From File", "URL → " + importLayer.DisplayName.Value, OptionsThemedIcons.ImportLayerLarge.Id);
            var copyDialog = new CopySettingsDialog
                               {
                                 DataContext = copyDialogModel,
                                 Owner = WindowUtil.GetActiveWindow(),
                                 Icon = myProduct.ProductIcon.ToAvalonImageSource()
                               };

            // A cancelled or null dialog result leaves the target layer untouched; only
            // confirmation reaches WriteToLayer.
            if (!copyDialog.ShowDialog().GetValueOrDefault())
              return;

            copyDialogModel.WriteToLayer(importLayer);
          });
    }
  }
}
