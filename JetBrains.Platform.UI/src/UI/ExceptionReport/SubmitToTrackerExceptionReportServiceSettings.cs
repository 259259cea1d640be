/*
 * Declares the persisted settings for the tracker exception submitter, stored under the
 * housekeeping settings key; each entry pairs a default value with a description.
 */
using System;
using JetBrains.Application.Settings;


namespace JetBrains.UI.ExceptionReport
{
  [SettingsKey(typeof(HousekeepingSettings),
    "Exception submitter settings")]
  public class SubmitToTrackerExceptionReportServiceSettings
  {
    /// <summary>
    /// Credentials default to empty strings, and persisting and watching the exception storage
    /// default to on.
    /// </summary>
    [SettingsEntry("", "Tracker username")] public string Username;
    [SettingsEntry("", "Tracker password")] public string Password;
    [SettingsEntry(false, "Whether to submit anonymously")] public bool SubmitAnonymously;
    [SettingsEntry(false, "Show form after submission")] public bool ShowBrowserFormAfterSubmission;
    [SettingsEntry(false, "Submit all exceptions automatically")] public bool SubmitAutomatically;
    [SettingsEntry(true, "Persist exceptions")] public bool PersistExceptions;
    [SettingsEntry(true, "Watch exception storage")] public bool WatchExceptionStorage;
  }
}
