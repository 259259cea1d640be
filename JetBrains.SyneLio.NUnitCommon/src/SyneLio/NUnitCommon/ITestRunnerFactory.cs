/*
 * Prioritized factory that builds a test runner from run arguments, or returns null.
 */
using JetBrains.Annotations;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitCommon
{
    public interface ITestRunnerFactory : IPriority
    {
        [CanBeNull]
        ITestRunner CreateRunner([NotNull] ITestRunArguments myArguments);
    }
}
