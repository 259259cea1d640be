/*
 * Logs one ImportReport action for each results file, using the item's FullPath metadata, after
 * the base WaitForMessage check.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.Utils;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [GenerateTaskUsage]
    public class SyneLioImportMSTestResults : ServiceMessageTaskBase
    {
        private ITaskItem[] myResultsFiles;

        [Required]
        [UsedImplicitly]
        public ITaskItem[] ResultsFiles
        {
            get { return myResultsFiles; }
            set { myResultsFiles = value; }
        }

        protected override void ExecuteTask()
        {
            base.ExecuteTask();
            foreach (ITaskItem file in ResultsFiles)
            {
                string path = file.GetMetadata("FullPath");
                // Items whose full path is null or only whitespace are skipped instead of
                // producing an empty import action.
                if (path == null || path.Trim().Length == 0)
                    continue;
                LogCustomAction(new ImportReport(path));
            }
        }
    }
}
