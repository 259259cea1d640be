using System.Net;
using JetBrains.Annotations;
using JetBrains.DataFlow;

namespace JetBrains.ActivityTracking
{
  /// <summary>
  /// Whether activity is tracked and its logs submitted (both off until switched on), and the proxy
  /// to submit through.
  /// </summary>
  public class ActivityTrackingDefaultSettings
  {
    [NotNull] public readonly IProperty<bool> ActivityTrackingEnabled;
    [NotNull] public readonly IProperty<bool> IsSubmittingLogsEnabled;

    public ActivityTrackingDefaultSettings([NotNull] Lifetime lifetime)
    {
      ActivityTrackingEnabled = new Property<bool>(lifetime, "ActivityTrackingEnabled", false);
      IsSubmittingLogsEnabled = new Property<bool>(lifetime, "IsSubmittingLogsEnabled", false);
    }

    /// <summary>No proxy unless a descendant tells one.</summary>
    [CanBeNull]
    public virtual IWebProxy GetProxy()
    {
      return null;
    }
  }
}
