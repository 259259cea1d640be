/*
 * Contract for rendering a test result with the configured report formatters.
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
