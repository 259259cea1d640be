/*
 * Builds the view model behind the options dialog. It wraps the model's options in an
 * OptionsUidata and exposes commands, reactive properties and a CloseRequested signal for the
 * view. Each command queues its work through threading.ExecuteOrQueue under the dialog lifetime.
 * The commands fire ApplyRequested or ResetRequested on the options data and then, if the apply
 * was not cancelled, fire CloseRequested for the window. The model's pending-change count flows
 * into HasPendingChanges and a message, and Close recounts before deciding whether to ask the
 * user. A product opt-out flag read once at construction hides the Manage and Save-to buttons and
 * relabels Save as OK.
 */
using System;
using System.CodeDom.Compiler;
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using JetBrains.Application;
using JetBrains.Application.Env;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Components.Fonts;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.Icons;
using JetBrains.UI.Settings;
using JetBrains.UI.Wpf;
using JetBrains.Util;

namespace JetBrains.UI.Options.OptionsDialog2
{
    public class OptionsDialogUidata : INotifyPropertyChanged
    {
        #region Fields

        /// <summary>
        /// Supplies the options data whose pending count Close recalculates, and opens the Settings
        /// Layers dialog after Manage.
        /// </summary>
        private readonly OptionsDialogModel model;
        private readonly HelpSystem helpSystem;

        #endregion

        #region Ctor

        public OptionsDialogUidata(
            Lifetime lifetime,
            OptionsDialogModel model,
            IThreading threading,
            UserInjectedSettingsLayers injector,
            HelpSystem helpSystem,
            IApplicationDescriptor product,
            IPlatformResourceDictionary platformResources,
            ProductConfigurations productConfigurations,
            IThemedIconManager iconman)
        {
            this.helpSystem = helpSystem;
            this.model = model;

            Lifetime = lifetime;

            WindowTitle = new Property<string>(lifetime, "WindowTitle", "Options");

            // When this bag flag is true the settings-layers controls are turned off below: Manage
            // never shows, Save-to is excluded, and Save reads OK.
            bool isOptedOut = product.Bag.TryGet<bool>(UserFriendlySettingsLayers.SettingsLayersProductOptOut);

            var uidata = new OptionsUidata(lifetime, model.Options, threading, injector, productConfigurations.GetInternalMode(), iconman);
            OptionsUidata = uidata;

            CloseRequested = new SimpleSignal(lifetime, "CloseRequested");

            // Cancel discards edits by firing ResetRequested before closing, without asking the
            // user anything.
            CommandCancel = new DelegateCommand(
                () => threading.ExecuteOrQueue(lifetime, "CommandCancel", () =>
                {
                    uidata.ResetRequested.Fire();
                    CloseRequested.Fire();
                }));

            // Save applies with a null layer in the args; a handler can set Cancel to keep the
            // dialog open.
            CommandSave = new DelegateCommand(
                () => threading.ExecuteOrQueue(lifetime, "CommandSave", () =>
                {
                    var context = new CancelEventArgs<UserFriendlySettingsLayerUidata>(null);
                    uidata.ApplyRequested.Fire(context);
                    if (!context.Cancel)
                        CloseRequested.Fire();
                }));

            // Apply fires the same request as Save but never fires CloseRequested, so the dialog
            // stays open whatever the handlers do.
            CommandApply = new DelegateCommand(
                () => threading.ExecuteOrQueue(lifetime, "CommandApply", () => uidata.ApplyRequested.Fire(new CancelEventArgs<UserFriendlySettingsLayerUidata>(null))));

            // Save-to carries the layer chosen in the UI inside the args, so handlers receive that
            // layer instead of null.
            CommandSaveTo = new DelegateCommand<UserFriendlySettingsLayerUidata>(
                context => threading.ExecuteOrQueue(lifetime, "CommandSaveTo", () =>
                {
                    var cancelArgs = new CancelEventArgs<UserFriendlySettingsLayerUidata>(context);
                    uidata.ApplyRequested.Fire(cancelArgs);
                    if (!cancelArgs.Cancel)
                        CloseRequested.Fire();
                }));

            CommandManage = new DelegateCommand(() => threading.ExecuteOrQueue(lifetime, "CommandManage", OnManage));

            // Close goes through Close() with the default question, so it may prompt when changes
            // are pending.
            CommandClose = new DelegateCommand(() => threading.ExecuteOrQueue(lifetime, "CommandClose", () => Close()));

            CommandHelp = new DelegateCommand(() => threading.ExecuteOrQueue(lifetime, "CommandManage", OnContextHelp));

            // Pending changes
            PendingChangesCount = model.Options.PendingChangesCount;
            PendingChangesMessage = new Property<string>(lifetime, "HasPendingChanges", "No pending changes");
            HasPendingChanges = new Property<bool>(lifetime, "HasPendingChanges");
            // Example: a count of 3 makes HasPendingChanges true and the message "3  modified
            // settings will be saved"; a count of 0 makes it false.
            PendingChangesCount.FlowInto(lifetime, HasPendingChanges, x => x != 0);
            PendingChangesCount.FlowInto(lifetime, PendingChangesMessage, GetPendingChangesMessage);

            // Assigns the same property instance, so EditedSettingsLayer changes whenever the
            // selected layer does.
            EditedSettingsLayer = OptionsUidata.SelectedSettingsLayer;
            IsEditingNonDefaultLayer = OptionsUidata.SelectedSettingsLayer.Select(lifetime, "IsNonDefault", layer => !layer.IsDefault);

            IsManageButtonIncluded = new Property<bool>(lifetime, "IsManageButtonIncluded");
            // Opted out, Manage stays hidden for good; otherwise it shows only while the default
            // layer is being edited, the inverse of IsEditingNonDefaultLayer.
            if (isOptedOut)
                IsManageButtonIncluded.Value = false;
            else
                IsEditingNonDefaultLayer.Invert(lifetime).FlowInto(lifetime, IsManageButtonIncluded);

            IsSaveToButtonIncluded = new Property<bool>(lifetime, "IsSaveToButtonIncluded");
            IsSaveToButtonIncluded.Value = !isOptedOut;
            SaveButtonTitle = new Property<string>(lifetime, "SaveButtonTitle");
            SaveButtonTitle.Value = isOptedOut ? "OK" : "Save";

            Icon = product.ProductIcon.ToAvalonImageSource();

            PlatformResources = platformResources;
        }

        #endregion

        #region Commands

        private void OnContextHelp()
        {
            // The keyword comes from the selected page's attribute; a page without one gets no
            // help window.
            var keyword = OptionsUidata.SelectedPage_Model.Value.Attribute.HelpKeyword;
            if (keyword == null)
                return;
            
            helpSystem.ShowHelp(keyword, HelpSystem.HelpKind.Product);
        }

        #endregion

        #region Commands

        public Lifetime Lifetime { get; private set; }

        public ICommand CommandSave { get; private set; }
        public ICommand CommandSaveTo { get; private set; }
        public ICommand CommandApply { get; private set; }
        public ICommand CommandCancel { get; private set; }
        public ICommand CommandClose { get; private set; }
        public ICommand CommandHelp { get; private set; }
        public ICommand CommandManage { get; private set; }

        public ISimpleSignal CloseRequested { get; private set; }

        #endregion

        #region Window

        public IProperty<string> WindowTitle { get; private set; }

        #endregion

        public IProperty<string> SaveButtonTitle { get; private set; }

        public OptionsUidata OptionsUidata { get; private set; }

        public IProperty<bool> IsEditingNonDefaultLayer { get; private set; }

        public IProperty<bool> IsManageButtonIncluded { get; private set; }

        public IProperty<bool> IsSaveToButtonIncluded { get; private set; }

        public IProperty<UserFriendlySettingsLayerUidata> EditedSettingsLayer { get; private set; }

        public IProperty<int> PendingChangesCount { get; private set; }

        public IProperty<string> PendingChangesMessage { get; private set; }

        public IProperty<bool> HasPendingChanges { get; private set; }

        public ImageSource Icon { get; private set; }

        public IPlatformResourceDictionary PlatformResources { get; private set; }

        private string GetPendingChangesMessage(int count)
        {
            // A count of 1 gives the singular "setting"; 0, 2 and every other count get
            // "settings".
            var pluralor = count == 1 ? "" : "s";
            return count + "  modified setting" + pluralor + " will be saved";
        }

        /// <returns>
        /// null if the close was cancelled;
        /// true if it saved / applied;
        /// false if it reverted (or if there were no changes).
        /// </returns>
        public bool? Close(string title = null)
        {
            // OnManage passes its own text; other callers get the plain save question.
            title = title ?? "Do you want to save changes?";

            // Recounted first so HasPendingChanges reflects edits made since the count was last
            // updated.
            RefreshPendingChanges();

            // With nothing pending, result is false, so the reset branch runs and the dialog
            // closes without a prompt.
            bool? result = HasPendingChanges.Value
                           ? MessageBox.ShowYesNoCancel(title)
                           : false; // don't ask question if there's no point

            if (result == null)
                return null; // cancel

            if (result == true)
            {
                // Apply
                var context = new CancelEventArgs<UserFriendlySettingsLayerUidata>(null);
                // Any handler may set Cancel to signal that the settings could not be applied.
                OptionsUidata.ApplyRequested.Fire(context);
                if (context.Cancel)
                {
                    const string errorMessage = "The settings could not be applied. Returning to the Options dialog.";
                    MessageBox.ShowInfo(errorMessage);
                    // CloseRequested is not fired on this path, so the window stays open with the
                    // edits intact.
                    return false; // returned to window as no cancelling
                }
            }
            else
                OptionsUidata.ResetRequested.Fire();

            // Reached after a successful apply or after a reset; the view turns this signal into
            // closing the window.
            CloseRequested.Fire();
            return result;
        }

        private void OnManage()
        {
            string context = "This will close the Options Dialog and open the Settings Layers dialog instead.\n\n"
                            + "Do you want to save changes?";

            // Yes and No both close the options dialog and open the layers dialog; only Cancel
            // leaves everything as it was.
            var result = Close(context);
            if (result != null)
                model.ShowSettingsLayers();
        }

        public void RefreshPendingChanges()
        {
            // Close calls this before it reads HasPendingChanges, which is fed from the count in
            // the constructor.
            model.Options.RecalculatePendingChangesCount();
        }

        #region INotifyPropertyChanged

        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged
        {
            add { /* no property bindings */ }
            remove { /* no property bindings */ }
        }

        #endregion
    }
}
