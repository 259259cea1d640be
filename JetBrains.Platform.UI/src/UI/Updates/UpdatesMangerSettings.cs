/*
 * Settings read by UpdatesManager: whether update data may be downloaded at all, checked on every
 * hourly pass, and the delay before the first download.
 */
using System;
using JetBrains.Application.Settings;

namespace JetBrains.UI.Updates
{
  [SettingsKey(typeof(EnvironmentSettings), "Checking for updates of the product and its extensions.")]
  public class UpdatesMangerSettings
  {
    [SettingsEntry(true, "Whether the information about available updates is downloaded from the web.")]
    public bool IsDownloadUpdateDataAllowed;

    /// <summary>
    /// Stored as a TimeSpan string: 0:5:0 is five minutes.
    /// </summary>
    [SettingsEntry("0:5:0", "Time after the start of the application before the first download of the updates information.")]
    public TimeSpan DeferInitDownloadTime;
  }
}
