/*
 * Declares a contract for formatting one NUnit test result with a given set of formatters.
 */
using JetBrains.SyneLio.NUnitCommon.NUnit;
using NUnit.Core;
using log4net;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public interface IFormatter
  {
    void FormatResult(NUnitTestArguments testElement, TestResult result, NUnitFormatter[] formatters);
  }
}
