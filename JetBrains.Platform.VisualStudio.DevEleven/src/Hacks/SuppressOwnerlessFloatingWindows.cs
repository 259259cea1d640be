/*
 * While an application-wide boolean setting is true, turns off Visual Studio's independent
 * floating document groups and tool windows. The preferences are written once when the setting
 * becomes true. They are written again each time the tools-options monitor reports that options
 * might have changed, so a change made in the options dialog is overridden. That subscription is
 * tied to the lifetime WhenTrue supplies. Nothing here sets the preferences back when the setting
 * turns false.
 */
namespace JetBrains.VsIntegration.DevEleven.Src.Hacks
{
  using JetBrains.Application;
  using JetBrains.Application.Settings;
  using JetBrains.DataFlow;
  using JetBrains.Util;
  using JetBrains.VsIntegration.Settings;
  using Microsoft.VisualStudio.PlatformUI.Shell;

  [ShellComponent]
  public class SuppressOwnerlessFloatingWindows
  {
    public SuppressOwnerlessFloatingWindows(Lifetime lifetime, VsToolsOptionsMonitor vsToolsOptionsMonitor,
      ISettingsStore settingsStore)
    {
      var brokenWhen = settingsStore.BindToContextLive(lifetime, ContextRange.ApplicationWide)
        .GetValueProperty<SuppressOwnerlessFloatingWindowsSettingsKey, bool>(lifetime,
          option => option.IsDisablingIndependentFloating);
      brokenWhen.WhenTrue(lifetime, lifeOn =>
      {
        System.Action FEnsureOwner = () =>
        {
          // Any exception from the view manager is logged here instead of escaping into the
          // setting or options-change callback.
          Logger.Catch(() =>
          {
            ViewManager.Instance.Preferences.EnableIndependentFloatingDocumentGroups = false;
            ViewManager.Instance.Preferences.EnableIndependentFloatingToolwindows = false;
          });
        };
        FEnsureOwner();
        vsToolsOptionsMonitor.VsOptionsMightHaveChanged.Advise(lifeOn, FEnsureOwner);
      });
    }

    [SettingsKey(typeof(HousekeepingSettings),
      "Allows to turn off SuppressOwnerlessFloatingWindows functionality.")]
    public class SuppressOwnerlessFloatingWindowsSettingsKey
    {
      /// <summary>
      /// Defaults to true, so suppression is active unless the setting is explicitly turned off.
      /// </summary>
      [SettingsEntry(true, "If SuppressOwnerlessFloatingWindows is disabling independent floating windows.")]
      public bool IsDisablingIndependentFloating;
    }
  }
}
