/*
 * Window for the options dialog view model: merges platform resources, disables maximize and
 * minimize, shows a help button and applies the dialog font. Title-bar help runs the view model's
 * CommandHelp. A close attempt made while DialogResult is still null is cancelled and replaced by
 * a deferred CommandClose. When the view model then fires CloseRequested, DialogResult is set,
 * which calls Close again, and this time OnClosing lets it through.
 */
using System;
using System.Windows;
using System.Windows.Threading;
using JetBrains.Application;
using JetBrains.UI.Components.Fonts;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.Extensions;
using JetBrains.UI.Extensions.Commands;
using JetBrains.UI.Wpf;
using JetBrains.Util;

namespace JetBrains.UI.Options.OptionsDialog2
{
    public partial class OptionsDialogView
    {
        /// <summary>
        /// Gets/sets the dialog result of the dialog view.
        /// </summary>
        public new bool? DialogResult
        {
            get { return myDialogResult; }
            set
            {
                // Assigning the current value again does nothing.
                if (myDialogResult == value)
                    return;
                // Only the first change away from null closes the window; later assignments just
                // store the value.
                bool vargin = myDialogResult == null;
                myDialogResult = value;
                if (vargin)
                    Close();
            }
        }

        [Obsolete]
        public OptionsDialogView() : this(
            PlatformObsoleteStatics.Instance.GetComponent<IPlatformResourceDictionary>(),
            PlatformObsoleteStatics.Instance.GetComponent<FontsManager>())
        {
        }

        private bool? myDialogResult;

        public OptionsDialogView(IPlatformResourceDictionary platformResourceDictionary, FontsManager fontsManager)
        {
            // Merged before InitializeComponent loads the XAML that may reference these platform
            // resources.
            Resources.BeginInit();
            Resources.MergedDictionaries.Add(platformResourceDictionary.PlatformResources);
            Resources.EndInit();

            WindowStyles.SetCanMaximize(this, false);
            WindowStyles.SetCanMinimize(this, false);

            WindowStyles.SetHasHelpButton(this, true);

            WindowStyles.AddHelpRequestedHandler( this, OnContextHelp);

            InitializeComponent();

            optionsView.ListenKeyboardOn = this;

            EitherFontEx.ApplyTo(fontsManager.DialogFont.Value, this);
        }

        private void OnContextHelp(object sender, RoutedEventArgs routedEventArgs)
        {
            var viewModel = GetViewModel();
            viewModel.CommandHelp.Execute(null);
        }

        private OptionsDialogUidata GetViewModel()
        {
            return (OptionsDialogUidata)DataContext;
        }

        protected override void OnSourceInitialized(EventArgs e)
        {
            base.OnSourceInitialized(e);

            var viewModel = GetViewModel();

            if (viewModel != null)
            {
                // The subscription lasts as long as the view model's lifetime; setting
                // DialogResult is what actually closes the window.
                viewModel.CloseRequested.Advise(viewModel.Lifetime, x => this.DialogResult = x);
            }
        }

        protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
        {
            // A non-null result means the view model already approved closing, so the close goes
            // ahead.
            if (DialogResult != null) return;

            base.OnClosing(e);

            var viewModel = (OptionsDialogUidata)DataContext;
            if (viewModel != null)
            {
                // The window stays open until the view model decides whether to save, revert or
                // cancel.
                e.Cancel = true;

                // Deferred so CommandClose, which may show a message box and close the window
                // again, runs after this handler returns.
                Dispatcher.BeginInvoke(DispatcherPriority.Normal, new Action(() =>
                {
                    // Calling close forces dialog to verify whether it is okay to exit.
                    viewModel.CommandClose.Execute(null);
                }));
            }
        }
    }
}
