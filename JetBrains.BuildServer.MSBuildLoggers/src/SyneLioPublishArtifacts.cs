/*
 * Gathers the FullPath metadata of every source item and logs all of them together as a single
 * PublishArtifacts action.
 */
using System;
using System.Collections.Generic;
using JetBrains.Annotations;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    [GenerateTaskUsage]
    public class SyneLioPublishArtifacts : ServiceMessageTaskBase
    {
        private ITaskItem[] mySourceFiles;

        [UsedImplicitly]
        [Required]
        public ITaskItem[] SourceFiles
        {
            get { return mySourceFiles; }
            set { mySourceFiles = value; }
        }

        protected override void ExecuteTask()
        {
            if (SourceFiles == null)
                throw new InvalidOperationException(string.Format("There are no source files specified."));

            List<string> list = new List<string>();
            foreach (ITaskItem taskItem in SourceFiles)
            {
                // FullPath resolves each item spec to an absolute path, so the action gets
                // absolute paths in item order.
                list.Add(taskItem.GetMetadata("FullPath"));
            }
            LogCustomAction(new PublishArtifacts(list.ToArray()));
        }
    }
}
