/*
 * Keeps activity tracking in step with the application-wide FeedbackSettings. The constructor
 * links IsSubmittingLogsEnabled to ActivityTrackingEnabled, subscribes to changes of the
 * FeedbackSettings key and reads the current value once. Network calls take their proxy from the
 * application-wide web proxy settings.
 */
namespace JetBrains.Application.ActivityTrackingNew
{
  using System.Net;
  using JetBrains.ActivityTracking;
  using Communication;
  using DataFlow;
  using Env;
  using Settings;
  using Util;

  [ShellComponent]
  public class ActivityTrackingSettings : ActivityTrackingDefaultSettings
  {
    private readonly Lifetime myLifetime;
    private readonly WebProxySettingsReader myProxySettings;
    private readonly ISettingsStore myStore;

    public ActivityTrackingSettings(Lifetime lifetime, WebProxySettingsReader proxySettings, ISettingsStore store)
      : base(lifetime)
    {
      this.myLifetime = lifetime;
      this.myProxySettings = proxySettings;
      this.myStore = store;

      this.IsSubmittingLogsEnabled.FlowInto(lifetime, this.ActivityTrackingEnabled);

      this.myStore.AdviseChange(lifetime, this.myStore.Schema.GetKey<FeedbackSettings>(), this.OnFeedbackSettingsChanged);
      // Initial read, so the flag matches the stored value before any change notification arrives.
      this.OnFeedbackSettingsChanged();
    }

    private void OnFeedbackSettingsChanged()
    {
      // Once the lifetime has ended, a late notification writes nothing.
      if (this.myLifetime.IsTerminated)
      {
        return;
      }

      this.IsSubmittingLogsEnabled.Value = this.myStore.BindToContextTransient(ContextRange.ApplicationWide).GetValue((FeedbackSettings fs) => fs.SendActivityLogs);
    }

    public override IWebProxy GetProxy()
    {
      return this.myProxySettings.GetProxySettings(ContextRange.ApplicationWide);
    }
  }
}
