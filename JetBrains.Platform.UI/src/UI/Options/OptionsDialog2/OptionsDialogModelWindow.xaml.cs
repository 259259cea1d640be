/*
 * Holds the options dialog's state: the constructor builds an OptionsModel from the settings
 * store, page list, view container and logger, and keeps the action manager and threading service
 * so that ShowSettingsLayers can later open the settings layers dialog.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using JetBrains.ActionManagement;
using JetBrains.Application.Components;
using JetBrains.Application.Settings;
using JetBrains.DataFlow;
using JetBrains.Threading;
using JetBrains.UI.Application;
using JetBrains.UI.Settings;
using JetBrains.UI.Wpf;
using JetBrains.UI.WindowManagement;
using JetBrains.Util;

namespace JetBrains.UI.Options.OptionsDialog2
{
  public class OptionsDialogModel
  {
    public readonly OptionsModel Options;
    private readonly IActionManager myActionManager;
    private readonly IThreading myThreading;

    public OptionsDialogModel(Lifetime lifetime, ISettingsStore settingsStore, IOptionPagesList optionpages, IComponentContainer containerForPageViews, 
      HelpSystem helpSystem, ILogger logger, IActionManager actionman, IThreading threading)
    {
      myActionManager = actionman;
      myThreading = threading;
      Options = new OptionsModel(lifetime, settingsStore, optionpages, containerForPageViews, logger);
    }

    public void ShowSettingsLayers()
    {
      // The action is not executed directly; it is handed to the threading service's Queue under
      // the name "ShowSettingsLayers".
      myThreading.Queue("ShowSettingsLayers", () =>
        myActionManager.ExecuteAction<ShowSettingsLayersDialogAction>());
    }
  }
}
