/*
 * Builds test run arguments from implicit configuration; the result may be null.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.BuildServer.NAntLoggers.CommandLine.Implicit
{
    public interface ISyneLioImplicitConfigurationParameters
    {
        [CanBeNull]
        ITestRunArguments CreateArguments();
    }
}
