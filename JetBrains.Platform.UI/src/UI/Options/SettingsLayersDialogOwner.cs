/*
 * Registers as a shell component that exposes a Show delegate, which opens the settings layers
 * dialog at a given modality. Show hands a window factory to
 * WindowUtil.ShowDialogWithGuardedCreation, together with the component lifetime, threading and
 * the optional main window. Each time the factory runs, it builds a fresh theme manager, theming
 * aggregator, dialog model and UI data bound to the lifetime it is given, then creates the dialog
 * window with them.
 */
using System;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application.Settings.Logging;
using JetBrains.Threading;
using System.Runtime.InteropServices;
using JetBrains.DataFlow;
using JetBrains.UI.Theming;
using JetBrains.UI.Application;
using JetBrains.UI.CrossFramework;
using JetBrains.UI.CommonControls.Fonts;
using JetBrains.UI.Components.Theming;
using JetBrains.ActionManagement;
using JetBrains.Application.Settings.UserInterface;
using static JetBrains.UI.Icons.ThemedIconManager;
using JetBrains.CommonControls.Validation;
using JetBrains.Application;
using JetBrains.UI.Options.OptionsDialog2;

namespace JetBrains.UI.Options
{
  [ShellComponent]
  public class SettingsLayersDialogOwner
  {
    [NotNull, Guard(Rgc.Invariant)]
    public readonly Action<UI.Application.WindowUtil.Modality> Show;

    public SettingsLayersDialogOwner(Lifetime lifetimeComponent, IThreading threading,
      [CanBeNull, Optional] IMainWindow mw,
      JetBrains.Application.Settings.ISettingsStore store,
      IActionManager actionman,
      JetBrains.Application.IApplicationDescriptor product,
      JetBrains.Application.Communication.WebProxySettingsReader webProxySettingsReader,
      WindowsMessageHookManager windowsMessageHookManager,
      FormValidators formValidators,
      ResetSettings resetSettings,
      ISettingsLogger settingsLogger,
      IActionBarManager actionBarManager,
      UserInjectedSettingsLayers injector,
      IShortcutManager shortcutman,
      IconIdOwnersMap iconowners,
      IStatusBarColorsManager statusBarColorsManager,
      FontsManager fontsman)
    {
      // Everything created inside is tied to the lifetime argument, so theming, model and UI data
      // are created anew for each dialog instance.
      var FCreateView = new Func<LifetimeDefinition, Lifetime, Window>((definition, lifetime) =>
        {
          var lt = lifetime;
          var themeManager = new ThemeManager(lt, threading, new ViewableCollection<IThemeColorFiller>(lt));
          ITheming theming = new ThemingAggregator(lt, threading, iconowners, settingsLogger.Logger, null,
            statusBarColorsManager, themeManager, fontsman);
          var vm = new SettingsLayersDialogModel(lifetime, store, threading, webProxySettingsReader, resetSettings,
            settingsLogger);
          var uidata = new SettingsLayersDialogUidata(lifetime, vm, product, windowsMessageHookManager, formValidators,
            actionBarManager, injector, actionman, threading, shortcutman, theming, true);

          // Owner is whichever window is active at the moment the factory runs.
          var dialog = new OptionsDialog2.SettingsLayersDialog()
          {
            DataContext = uidata,
            Owner = WindowUtil.GetActiveWindow(),
            Icon = product.ProductIcon.ToAvalonImageSource(),
          };
          // Fills the dialog's resources from the per-dialog theming, bound to the same lifetime.
          theming.PopulateResourceDictionary(lifetime, dialog.Resources);
          return dialog;
        });

      // mw may be null, since the main window is optional.
      Show = modality => WindowUtil.ShowDialogWithGuardedCreation(lifetimeComponent, modality, FCreateView, threading,
        mw);
    }
  }
}
