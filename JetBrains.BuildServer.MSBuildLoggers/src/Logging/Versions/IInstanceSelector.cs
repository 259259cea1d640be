/*
 * Defines a service that maps an MSBuild build event to a non-null logging key; the EnsureLoaded
 * attribute names InstanceSelectorFactory.
 */
using JetBrains.Annotations;
using JetBrains.Container;
using Microsoft.Build.Framework;

namespace JetBrains.BuildServer.MSBuildLoggers.Logging.Versions
{
    [EnsureLoaded(new[] { typeof(InstanceSelectorFactory) })]
    public interface IInstanceSelector
    {
        [NotNull]
        MSBuildLoggingKey FromEvent([NotNull] BuildEventArgs argz);
    }
}
