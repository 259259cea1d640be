/*
 * Copies the project model synchronizer's solution statistics into an activity log as counters. It
 * writes a "files" section with the total file count and one counter per extension, and a
 * "projects" section with the total project count and one counter per project GUID group. While no
 * statistics are available, the log is left untouched.
 */
using System.Collections.Generic;
using JetBrains.ActivityTracking;
using JetBrains.ActivityTracking.Sections;
using JetBrains.ProjectModel;

namespace JetBrains.VsIntegration.ProjectModel
{
    [SolutionComponent]
    public class SolutionStatisticsProvider : IActivityLogContributorSolutionComponent
    {
        private const string TOTAL_FILES_NAME = "*";
        private const string TOTAL_PROJECTS_NAME = "totalProjects";

        private readonly ISolution mySolution;
        private readonly ProjectModelSynchronizer myProjectModelSynchronizer;

        public SolutionStatisticsProvider(ISolution solution,
                                          ProjectModelSynchronizer projectModelSynchronizer)
        {
            mySolution = solution;
            myProjectModelSynchronizer = projectModelSynchronizer;
        }

        public void ProcessSolutionStatistics(ActivityLog log)
        {
            ProjectModelStatistics statistics = myProjectModelSynchronizer.Statistics;
            if (statistics == null)
            {
              return;
            }

            CountersSection filesSection = log.GetOrCreate<CountersSection>("files");
            // The total goes in first under the "*" key, then each extension, without its dot,
            // gets its own counter beside it.
            filesSection[TOTAL_FILES_NAME] = statistics.TotalFiles;
            foreach (var index in statistics.FileExtensionsNoDot)
            {
                filesSection[index.Key] = index.Value;
            }

            CountersSection projectsSection = log.GetOrCreate<CountersSection>("projects");
            projectsSection[TOTAL_PROJECTS_NAME] = statistics.TotalProjects;
            foreach (KeyValuePair<ProjectModelStatistics.ProjectGuids, int> guii in statistics.ProjectGuidsSet)
            {
                // The string form of each GUID group key is used as the counter name.
                projectsSection[guii.Key.ToString()] = guii.Value;
            }
        }
    }
}
