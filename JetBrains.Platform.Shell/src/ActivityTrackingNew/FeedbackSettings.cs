/*
 * Stores two feedback flags under environment settings: sending activity logs, off by default, and
 * prompting for feedback, on by default.
 */
namespace JetBrains.Application.ActivityTrackingNew
{
  using JetBrains.Application.Settings;

  [SettingsKey(typeof(EnvironmentSettings), "Feedback settings")]
  public class FeedbackSettings
  {
    [SettingsEntry(false, "Whether send activity logs or not")]
    public bool SendActivityLogs;

    [SettingsEntry(true, "Whether to prompt user to submit feedback or not")]
    public bool ShouldPrompt;
  }
}
