/*
 * Maps every build event to the same logging key, whatever the event contains.
 */
using JetBrains.BuildServer.MSBuildLoggers.Logging.Versions;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers.Helper
{
    [JetBrains.Container.ComponentImplementation()]
    public class MSBuild_2_0_Selector : IInstanceSelector
    {

        /// <summary>
        /// Built once per selector and returned by every call, so callers always get this same key
        /// object.
        /// </summary>
        private readonly MSBuildLoggingKey ID = new MSBuildLoggingKey("msbuild", null);

        public MSBuildLoggingKey FromEvent(BuildEventArgs argz)
        {
            return ID;
        }
    }
}
