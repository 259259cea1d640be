/*
 * Prioritized step that takes test run arguments and returns filtered ones.
 */
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitCommon
{
    public interface ITestRunArgumentsFilter : IPriority
    {
        TestRunArguments Filter(TestRunArguments args);
    }
}
