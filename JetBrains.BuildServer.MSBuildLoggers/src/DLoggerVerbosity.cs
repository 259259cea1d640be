/*
 * Declares a parameterless callback that returns an MSBuild logger verbosity.
 */
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers
{
    public delegate LoggerVerbosity DLoggerVerbosity();
}
