/*
 * Contract for writing a finished test result through the given formatters.
 */
using JetBrains.SyneLio.NUnitCommon.NUnit;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
    public interface IFormatter
    {
        void FormatResult(NUnitTestArguments testElement, TestResult result, NUnitFormatter[] formatters);
    }
}
