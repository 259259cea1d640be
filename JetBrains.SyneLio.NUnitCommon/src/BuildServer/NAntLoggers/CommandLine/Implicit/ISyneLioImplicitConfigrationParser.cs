/*
 * Creates an implicit-configuration parameter object for a runner name; the result may be null.
 */
using JetBrains.Annotations;

namespace JetBrains.BuildServer.NAntLoggers.CommandLine.Implicit
{
    public interface ISyneLioImplicitConfigrationParser
    {
        [CanBeNull]
        ISyneLioImplicitConfigurationParameters CreateParametersObject(string runnerName);
    }
}
