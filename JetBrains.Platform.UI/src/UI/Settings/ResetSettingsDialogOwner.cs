/*
 * Shell component exposing Show, a delegate that opens the reset-settings dialog for a given list
 * of settings layers with a given modality. Each call builds a fresh model, UI data object and
 * view. All of them are tied to the lifetime that WindowUtil.ShowDialogWithGuardedCreation
 * supplies for that dialog. Nothing is kept between calls apart from the services captured by the
 * constructor.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Windows;
using JetBrains.Annotations;
using JetBrains.Application;
using JetBrains.Application.Settings.Logging;
using JetBrains.Application.Settings.UserInterface;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Avalon;
using JetBrains.UI.Options.OptionsDialog2;
using JetBrains.Util;

namespace JetBrains.UI.Settings
{
  [ShellComponent]
  public class ResetSettingsDialogOwner
  {
    /// <summary>
    /// Assigned once in the constructor; callers pass the modality and the identities of the layers
    /// to reset.
    /// </summary>
    [NotNull]
    public readonly Action<WindowUtil.Modality, IList<UserFriendlySettingsLayer.Identity>> Show;

    public ResetSettingsDialogOwner(Lifetime lifetimeComponent, IApplicationDescriptor product, UserFriendlySettingsLayers alllayers, ResetSettings resetSettings, ISettingsLogger logging, IThreading threading, [Optional] IMainWindow mw)
    {
      // Builds the chain model → ResetSettingsDialogUidata2 → ResetSettingsDialogView2. The
      // per-dialog lifetime goes to the first two, and the UI data becomes the view's DataContext.
      Func<LifetimeDefinition, Lifetime, IList<UserFriendlySettingsLayer.Identity>, Window> FCreateView = (definition, lifetime, selecteds) =>
                                                                                     {
                                                                                       var model = new ResetSettingsDialogModel(
                                                                                         lifetime, selecteds, resetSettings, logging, alllayers);

                                                                                       var uxmodel = new ResetSettingsDialogUidata2(lifetime, model, product);
                                                                                       var view = new ResetSettingsDialogView2
                                                                                                    {
                                                                                                      DataContext = uxmodel
                                                                                                    };
                                                                                       return view;
                                                                                     };
      // Creation runs inside ShowDialogWithGuardedCreation with the component's lifetime, the
      // threading service and the optional main window, which may be null.
      Show = (modality, selecteds) => WindowUtil.ShowDialogWithGuardedCreation(
        lifetimeComponent,modality,(definition,lifetime) => FCreateView(definition,lifetime,selecteds),threading, mw);
    }
  }
}
