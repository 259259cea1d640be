/*
 * Builds a dialog that resets the chosen keys in one or more settings layers.
 * ResetSettingsDialogModel checks the layer list and merges the writable mount points of those
 * layers into one snapshot. It then builds an unchecked tree from that snapshot.
 * ResetSettingsDialogUidata2 wraps the tree with Reset and Cancel commands, and
 * ResetSettingsDialogView2 sets its DialogResult when the view model's CloseRequested signal
 * fires. Reset can run only while some tree item is checked, and it asks for confirmation first.
 * It then resets the checked keys in every listed layer and fires CloseRequested.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using MessageBox = System.Windows.MessageBox;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
using JetBrains.UI.Extensions;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.Resources;
using JetBrains.Util;

namespace JetBrains.UI.Options.OptionsDialog2
{
    public class ResetSettingsDialogUidata2 : INotifyPropertyChanged
    {
        /// <summary>
        /// Scopes the tree, the signal and the change subscription created in the constructor. The
        /// view also scopes its close subscription to it.
        /// </summary>
        public readonly Lifetime Lifetime;
        /// <summary>
        /// Fired by Cancel, and by Reset after a confirmed reset. The view subscribes to it to set
        /// its DialogResult.
        /// </summary>
        public readonly ISimpleSignal CloseRequested;

        public ICommand CommandCancel { get; private set; }
        public ICommand CommandReset { get; private set; }
        public SettingsSnapshotTreeUidata SettingsTree { get; private set; }

        public string Title { get; private set; }

        public string WhatToResetDescription { get; private set; }

        public ResetSettingsDialogUidata2(Lifetime lifetime, ResetSettingsDialogModel model, IApplicationDescriptor product)
        {
            Lifetime = lifetime;
            SettingsTree = new SettingsSnapshotTreeUidata(lifetime, model.Tree);
            CloseRequested = new SimpleSignal(lifetime, "CloseRequested");

            CommandReset = new DelegateCommand(() => {
                                                       // The confirmation text names the layer when exactly
                                                       // one is listed. Otherwise it gives a count: for
                                                       // three layers it reads "3 layers", and N0 adds
                                                       // group separators for large counts.
                                                       var layersToResetDisplayNames = Logger.Catch(() => CollectionUtil.IsSingle(model.LayersToReset)
                                                                                    ? model.AllLayers.GetLayerById(model.LayersToReset.Single()).DisplayName.Value
                                                                                    : string.Format("{0:N0} layers", model.LayersToReset.Count));

                                                       var confirm = MessageBox.Show(
                                                            "This will reset selected " + product.ProductName + " settings" +
                                                            " from " + layersToResetDisplayNames + ".\n" +
                                                            "You won't be able to undo this operation.\n" +
                                                            "\n" +
                                                            "Do you want to continue?",
                                                            "Reset All Settings",
                                                            MessageBoxButton.YesNo,
                                                            MessageBoxImage.Exclamation);
                                                       // The box offers only Yes and No, so any answer
                                                       // other than No goes on to reset.
                                                       if (confirm == MessageBoxResult.No)
                                                           return;

                                                       // The reset completes before CloseRequested fires,
                                                       // so the window closes only after the settings are
                                                       // changed.
                                                       model.ResetSettings();
                                                       CloseRequested.Fire();
                                                   },
                                               () => SettingsTree.IsAnythingChecked.Value);


            // CanExecute reads IsAnythingChecked. Without re-raising CanExecuteChanged on every
            // change, the Reset button would not follow the user checking or unchecking items.
            SettingsTree.IsAnythingChecked.Change.Advise(lifetime, () => ((DelegateCommand)CommandReset).RaiseCanExecuteChanged());
            CommandCancel = new DelegateCommand(() => CloseRequested.Fire());

            Title = WindowUtil.PrependCaptionWithProductName("Reset Settings", product);
            WhatToResetDescription = "Settings Layer";
            // Joins the display names of all layers being reset with ", ". Two layers named A and
            // B give "A, B".
            WhatToResetDescription = Logger.Catch(() => CollectionUtil.AggregateString(model.LayersToReset.Select(layer => model.AllLayers.GetLayerById(layer).DisplayName.Value), ", "));
        }

        #region Shut-up INotifyPropertyChanged
        /// <summary>
        /// Every property is set once in the constructor, so no change notifications are ever
        /// raised and the handlers are discarded.
        /// </summary>
        event PropertyChangedEventHandler INotifyPropertyChanged.PropertyChanged { add { } remove { } }
        #endregion
    }

    /// <summary>
    /// Interaction logic for ResetSettingsDialogView2.xaml
    /// </summary>
    public partial class ResetSettingsDialogView2 : Window
    {
        public ResetSettingsDialogView2()
        {
            WindowStyles.SetCanMaximize(this, false);
            WindowStyles.SetCanMinimize(this, false);
            InitializeComponent();
            AvalonTemplates.RegisterView<SettingsSnapshotTreeUidata, SettingsSnapshotTreeView>(Resources);
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);
            var uidata = (ResetSettingsDialogUidata2)DataContext;
            if (uidata != null)
                uidata.CloseRequested.Advise(uidata.Lifetime, x => DialogResult = x);

            settingsTree.ListenKeyboardOn = this;
        }
    }

    public class ResetSettingsDialogModel
    {
        [NotNull] public readonly SettingsSnapshotTreeModel Tree;
        public readonly IList<UserFriendlySettingsLayer.Identity> LayersToReset;
        private readonly ResetSettings myResetSettings;
        public readonly UserFriendlySettingsLayers AllLayers;

        public ResetSettingsDialogModel([NotNull] Lifetime lifetime, [NotNull] IList<UserFriendlySettingsLayer.Identity> layersToReset,
                                        [NotNull] ResetSettings resetSettings, ISettingsLogger logging,UserFriendlySettingsLayers alllayers)
        {
            if (lifetime == null) throw new ArgumentNullException("lifetime");
            if (layersToReset == null) throw new ArgumentNullException("layersToReset");
            if (resetSettings == null) throw new ArgumentNullException("resetSettings");

            LayersToReset = layersToReset;
            myResetSettings = resetSettings;
            AllLayers = alllayers;

            // An empty list is rejected because it would leave nothing to reset. The confirmation
            // text also calls Single or Count on this list.
            if (CollectionUtil.IsEmpty(LayersToReset))
                throw new ArgumentOutOfRangeException("layersToReset", layersToReset, "The list of layers to reset must not be empty.");

            var combinedStateSnapshot = PrepareMergedSnapshot(layersToReset, alllayers, logging);

            Tree = new SettingsSnapshotTreeModel(lifetime);
            // With isAllSelectedInitially false the tree starts with nothing checked, which keeps
            // Reset disabled until the user picks keys.
            Tree.RootItems.Value = SettingsSnapshotTreeModel.ItemModel.FetchItemsFromSnapshot(lifetime, combinedStateSnapshot, isAllSelectedInitially: false);
        }

        /// <summary>
        /// Keeps only the writable mount points of every layer to reset and drops the read-only
        /// ones. It binds the store to just those mounts and takes one snapshot of their combined
        /// state. For example, two layers that each have one writable and one read-only mount yield
        /// two bound mounts.
        /// </summary>
        private static SettingsStoreChangeArgs PrepareMergedSnapshot(IList<UserFriendlySettingsLayer.Identity> layersToReset, UserFriendlySettingsLayers alllayers, ISettingsLogger logging)
        {
            var involvedMounts = layersToReset
                    .Select(layerid => alllayers.GetLayerById(layerid))
                    .SelectMany(layer => layer.SettingsStoreContext.InvolvedMountPoints
                                                .Where(mount => (mount.Flags & MountPointFlags.IsWritable) != 0))
                    .ToList();

            var storeContextWithOnlyInvolvedMounts = alllayers.SettingsStore.BindToMountPoints(involvedMounts,null);
            var combinedStateSnapshot = storeContextWithOnlyInvolvedMounts.GetSnapshot(null);
            return combinedStateSnapshot;
        }

        public void ResetSettings()
        {
            // The checked keys are read once and the same set is applied to every layer. Each
            // layer's reset runs in its own Logger.Catch call.
            var keysToReset = Tree.GetSelectedItems();

            LayersToReset.ForEach(layerToReset => Logger.Catch(() => myResetSettings.Reset(layerToReset, keysToReset)));
        }
    }
}
