/*
 * Contract for solution components that add their statistics to an activity log.
 */
using JetBrains.ActivityTracking;

namespace JetBrains.ProjectModel {
  public interface IActivityLogContributorSolutionComponent {
    void ProcessSolutionStatistics(ActivityLog log);
  }
}
