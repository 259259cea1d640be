/*
 * Shows the copy-settings window. The constructor turns off maximize and minimize and registers
 * the settings snapshot tree view template. Once the native window exists, the dialog sets its own
 * DialogResult whenever the view model's close signal fires.
 */
using System.Windows;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
using JetBrains.UI.Extensions;
using JetBrains.UI.Extensions.Commands;

namespace JetBrains.UI.Options.OptionsDialog2
{
    /// <summary>
    /// Interaction logic for CopySettingsDialog.xaml
    /// </summary>
    public partial class CopySettingsDialog : Window
    {
        public CopySettingsDialog()
        {
          WindowStyles.SetCanMaximize(this, false);
          WindowStyles.SetCanMinimize(this, false);
          InitializeComponent();
          AvalonTemplates.RegisterView<SettingsSnapshotTreeUidata, SettingsSnapshotTreeView>(Resources);
        }

        protected override void OnSourceInitialized(System.EventArgs e)
        {
            base.OnSourceInitialized(e);
            // A null DataContext casts to null and skips the close subscription. That subscription
            // ends together with the view model's Lifetime.
            var uidata = (CopySettingsDialogUidata) DataContext;
            if (uidata != null)
                uidata.CloseRequested.Advise(uidata.Lifetime, x => DialogResult = x);

            settingsTree.ListenKeyboardOn = window;
        }
    }
}
