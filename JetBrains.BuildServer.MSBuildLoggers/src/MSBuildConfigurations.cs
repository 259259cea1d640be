/*
 * Adds the configuration name that MSBuildTaskContainer passes to its container base.
 */
using JetBrains.Container;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    public class MSBuildConfigurations : Configurations
    {
        public const string MSBUILD_TASK = "msbuild-task";
    }
}
