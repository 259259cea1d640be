/*
 * Groups the pluggable runners and process runners for a test run; neither array may be null.
 */
using JetBrains.Annotations;

namespace JetBrains.SyneLio.NUnitCommon
{
    public interface ITestRunner
    {
        /// <returns>plugable runners</returns>
        [NotNull]
        IPlugableTestRunner[] PlugableRunner { get; }

        /// <returns>process runners</returns>
        [NotNull]
        IProcessTestRunner[] ProcessRunner { get; }
    }
}
