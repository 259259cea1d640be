using JetBrains.Annotations;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitCommon
{
    /// <summary>
    /// Extensions are ordered by Priority.
    /// </summary>
    public interface ITestRunnerExtension : IPriority
    {
        [NotNull]
        string PresentableName { get; }
        /// <param name="runner">runner factory to extend</param>
        /// <param name="myArguments">test run arguments</param>
        /// <returns>Extension can return its own runner or can proceed only 
        /// modifying supplied runner.</returns>
        [NotNull]
        ITestRunner Extend(ITestRunner runner,
            JetBrains.SyneLio.NUnitCommon.Arguments.ITestRunArguments myArguments);
    }
}
