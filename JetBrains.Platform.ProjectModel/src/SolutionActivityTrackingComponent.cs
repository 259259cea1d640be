/*
 * Collects per-solution statistics from every registered contributor into the activity log when a
 * tracking session starts. Subscription is deferred to a solution load task and tied to the
 * lifetime, so the handler is attached when that task runs and removed when the lifetime ends.
 */
using System;
using System.Collections.Generic;
using JetBrains.ActivityTracking;
using JetBrains.Application.ActivityTrackingNew;
using JetBrains.DataFlow;
using JetBrains.ProjectModel.Tasks;
using JetBrains.Util;

namespace JetBrains.ProjectModel
{
  [SolutionComponent]
  public class SolutionActivityTrackingComponent
  {
    private readonly IEnumerable<IActivityLogContributorSolutionComponent> myComponents;

    public SolutionActivityTrackingComponent(Lifetime lifetime, ISolutionLoadTasksScheduler scheduler,
      JetBrains.Application.ActivityTrackingNew.ActivityTracking activityTracking, IEnumerable<IActivityLogContributorSolutionComponent> components)
    {
      myComponents = components;

      // Runs at the PrepareRequiredPsiModules stage; AddBracket attaches the handler then and
      // detaches it when the lifetime terminates.
      scheduler.EnqueueTask(new SolutionLoadTask("SolutionActivityTrackingComponent",
        SolutionLoadTaskKinds.PrepareRequiredPsiModules,
        () => lifetime.AddBracket(
          () =>
            { ((ActivityTrackingOld) activityTracking).SessionStarted += SessionStartedHandler; },
          () =>
            { ((ActivityTrackingOld) activityTracking).SessionStarted -= SessionStartedHandler; }))
      );
    }

    private void SessionStartedHandler(ActivityTrackingOld activityTracking, ActivityLog log)
    {
      var aggregated = new ActivityLog();

      // All contributors write into one shared log; one that throws is logged and skipped, and
      // later ones still run.
      foreach (var component in myComponents)
      {
        try
        {
          component.ProcessSolutionStatistics(aggregated);
        }
        catch (Exception e)
        {
          Logger.LogException(e);
        }
      }

      // Each session start appends one aggregated entry to the solution_infos list section, which
      // is created on first use.
      var aggregatedList = log.GetOrCreate<ActivityTracking.Sections.ListSection<ActivityLog>>("solution_infos");
      aggregatedList.Add(aggregated);
    }
  }
}
