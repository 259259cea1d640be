/*
 * Builds a container in the task configuration and registers the given task in it, so services
 * resolved there can receive that task.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.Utils;
using log4net;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    public class MSBuildTaskContainer : MSBuildContainerBase
    {
        public MSBuildTaskContainer([NotNull] SyneLioTaskBase task) : base(MSBuildConfigurations.MSBUILD_TASK)
        {
            RegisterComponent(task);
            LogManager
                .GetLogger(GetType())
                .InfoFormat("Starting from MSBuild task container for task {0}", task.GetType());
        }
    }
}
