/*
 * Collects usage statistics into activity logs kept in an "activity-logs" folder under the
 * non-roaming user settings directory for this product, version and environment. The enabled
 * setting starts and stops sessions. Each new session's log is stamped with machine and product
 * metadata and then passed to every injected statistics provider. Counts of actions and other
 * activities are added later by TrackActivity, which works on the current log through the base
 * class's WithLock.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using JetBrains.ActivityTracking;
using JetBrains.ActivityTracking.Sections;
using JetBrains.Annotations;
using JetBrains.Application.ActivityTrackingNew.StatisticsProviders;
using JetBrains.Application.Env;
using JetBrains.Application.Env.Components;
using static JetBrains.Application.Env.RunsProducts;
using JetBrains.DataFlow;
using JetBrains.Util;

namespace JetBrains.Application.ActivityTrackingNew
{
  [ShellComponent]
  public class ActivityTracking : ActivityTrackingOld, IActivityTracking
  {
    /// <summary>
    /// Enumerated once per started session; each provider may add its own sections to the log.
    /// </summary>
    private readonly IEnumerable<IActivityTrackingStatisticsProvider> myStatisticsProviders;

    public ActivityTracking(
      Lifetime lifetime,
      ProductSettingsLocation productSettingsLocation,
      ActivityTrackingSettings activityTrackingSettings,
      ProductConfigurations productConfigurations,
      PermanentUserId userId,
      IEnumerable<IActivityTrackingStatisticsProvider> statisticsProviders,
      IApplicationDescriptor descriptor
    )
      : base(lifetime, productSettingsLocation.GetUserSettingsNonRoamingDir(
        ProductSettingsLocationFlag.ThisProductThisVersionThisEnvironment).Combine("activity-logs"),
             activityTrackingSettings)
    {
      myStatisticsProviders = statisticsProviders;

      activityTrackingSettings.ActivityTrackingEnabled.Change.Advise(lifetime, args =>
      {
        // A change that carries no new value neither starts nor stops a session.
        if (!args.HasNew)
          return;

        if (args.New)
          StartSession();
        else
          StopSession();
      });

      SessionStarted += (tracking, log) =>
      {
        log.Metadata["SessionId"] = userId.GetUniqueUserId().ToString();
        log.Metadata["OSVersion"] = Environment.OSVersion.ToString();
        log.Metadata["ProcessorCount"] = Environment.ProcessorCount.ToString(CultureInfo.InvariantCulture);
        // Null when the variable is not set in the process environment.
        log.Metadata["ProcessorArchitecture"] = Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE");
        log.Metadata["IsInternal"] = productConfigurations.IsInternalMode().ToString(CultureInfo.InvariantCulture);
        log.Metadata["ProductName"] = descriptor.ProductName;
        // Written with all four version fields, for example 8.2.0.0.
        log.Metadata["ProductVersion"] = descriptor.ProductVersion.ToString(4);

        // Providers run last, after the fixed metadata keys are already in place.
        ApplyStatisticsFromProviders(log);
      };
    }

    private void ApplyStatisticsFromProviders(ActivityLog log)
    {
      foreach (var provider in myStatisticsProviders)
      {
        // A failing provider is logged and skipped, so the providers after it still run.
        try
        {
          provider.GetActivityStatistics(log);
        }
        catch (Exception ex)
        {
          Logger.LogException(ex);
        }
      }
    }

    public virtual void TrackAction([NotNull] string actionId)
    {
      if (actionId == null) throw new ArgumentNullException("actionId");
      // Actions are counted in the "Action" group of the log.
      TrackActivity("Action", actionId);
    }

    public virtual void TrackActivity([NotNull] string activityGroup, [NotNull] string activityId)
    {
      if (activityGroup == null) throw new ArgumentNullException("activityGroup");
      if (activityId == null) throw new ArgumentNullException("activityId");

      // The lookup, creation and increment all run inside WithLock, as one step on the current
      // log.
      WithLock(log =>
                 {
                   var section = log[activityGroup] as CountersSection;
                   // A missing group, or one holding a section that is not a CountersSection, gets
                   // a fresh CountersSection. For example, the first TrackAction("Copy") creates
                   // the "Action" section, and the second call reuses it and increments "Copy"
                   // again.
                   if (section == null)
                   {
                     section = new CountersSection();
                     log[activityGroup] = section;
                   }
                   section.Increment(activityId);
                 });
    }
  }
}
