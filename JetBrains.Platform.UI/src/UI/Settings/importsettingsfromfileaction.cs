/*
 * Imports settings from a .DotSettings file into the single settings layer selected in the current
 * data context. Update allows the action only when such a layer is present. Execute asks for a
 * file and builds a settings source model pointing at it. It then wraps that model in a copy model
 * with every item checked and shows a CopySettingsDialog titled for the target layer. All of these
 * objects live in one lifetime that ends when the method returns. The checked keys are written to
 * the layer only when the dialog reports success.
 */
using System;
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
using Microsoft.Win32;

namespace JetBrains.UI.Settings
{
    [ActionHandler]
    public class ImportSettingsFromFileAction : IActionHandler
    {
        bool IActionHandler.Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
        {
            // Returns true only when the context holds a single selected layer, so the action is
            // unavailable otherwise.
            return context.CheckAllNotNull(DataConstants.SingleSelectedUserFriendlySettingsLayer);
        }

        void IActionHandler.Execute(IDataContext context, DelegateExecute nextExecute)
        {
            var layers = PlatformObsoleteStatics.Instance.GetComponent<UserFriendlySettingsLayers>();
            var myProduct = PlatformObsoleteStatics.Instance.GetComponent<IApplicationDescriptor>();
            var myWebProxySettingsReader = PlatformObsoleteStatics.Instance.GetComponent<WebProxySettingsReader>();
            var myThreading = PlatformObsoleteStatics.Instance.GetComponent<IThreading>();


            var selected = context.GetData(DataConstants.SingleSelectedUserFriendlySettingsLayer);
            // When no layer is found, the action returns before any file dialog is shown.
            if (selected == null)
            {
                return;
            }

            var fileDialog = new OpenFileDialog {Filter = "Settings Files (*.DotSettings)|*.DotSettings|All Files|*.*"};
            // ShowDialog returns a nullable bool, and both null and false are treated as a cancel.
            if (!(fileDialog.ShowDialog() ?? false))
            {
                // Canceled
                return;
            }

            // Lifetimes.Using terminates the lifetime when the lambda returns, including on the
            // early cancel return. Every model, signal and subscription created inside is tied to
            // it.
            Lifetimes.Using(lifetime =>
                                {
                                    // The dialog supplies an absolute path, so UriKind.Absolute
                                    // parses it. OriginalString then passes the path back as typed
                                    // rather than as an escaped file URI.
                                    var fileUri = new Uri(fileDialog.FileName, UriKind.Absolute);
                                    var model = new SettingsSourceModel(lifetime, layers.SettingsStore,
                                                                        myWebProxySettingsReader);
                                    // The source kind is set to file storage before the copy model
                                    // is built from this source model.
                                    model.SelectedSource.Value = SettingsSourceModel.SourceKind.FileStorage;
                                    model.FileStorage.FileStorageFilename.Value = fileUri.OriginalString;

                                    // Unlike the reset dialog, the tree starts fully checked, so
                                    // accepting the dialog unchanged imports everything the file
                                    // contains.
                                    var copyModel = new CopySettingsDialogModel(lifetime, model, isAllSelectedInitially: true,
                                                                                threading: myThreading,
                                                                                webProxySettingsReader:
                                                                                    myWebProxySettingsReader);
                                    var layer = layers.GetLayerById(selected);
                                    // The subtitle reads, for a layer named X, "File → X".
                                    var uidata = new CopySettingsDialogUidata(lifetime, copyModel, "Import From File",
                                                                              "File → " + layer.DisplayName.Value,
                                                                              OptionsThemedIcons.ImportLayerLarge.Id);

                                    var window = new CopySettingsDialog
                                                     {
                                                         DataContext = uidata,
                                                         Owner = WindowUtil.GetActiveWindow(),
                                                         Icon = myProduct.ProductIcon.ToAvalonImageSource()
                                                     };

                                    if (!(window.ShowDialog() ?? false))
                                    {
                                        // Cancelled
                                        return;
                                    }

                                    // Runs only after a confirmed dialog and still inside the
                                    // lifetime, while the copy model it reads from is alive.
                                    uidata.WriteToLayer(layer);
                                });
        }
    }
}
