using System;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public interface INUnitRunnerProvider
  {
    /// <returns>
    /// specific implementation of <see cref="MarshalByRefObject"/>, <see cref="TestRunner"/>
    /// </returns>
    [System.Diagnostics.CodeAnalysis.SuppressMessage("Microsoft.Design", "CA1024:UsePropertiesWhereAppropriate", Justification="Implementation-specific return type")]
    Type TestRunnerType { get;}

    /// <summary>
    /// Called before tests load, to prepare or reject the test domain.
    /// </summary>
    void SetUpDomain(AppDomain domain);

    /// <summary>
    /// load test assembly into test runner
    /// </summary>
    /// <param name="testAssembly">full qualified name</param>
    /// <param name="testName"></param>
    /// <param name="runner"><see cref="TestRunnerType"/></param>
    void LoadTest(string testAssembly, string testName, TestRunner runner);

    /// <summary>
    /// run test
    /// </summary>
    /// <param name="runner"><see cref="TestRunnerType"/></param>
    /// <param name="logger"><see cref="JetBrains.SyneLio.NUnitCommon.NUnitEventListener"/></param>
    /// <param name="testElement">test</param>
    /// <param name="info">ordered list of test names</param>
    /// <returns><see cref="TestResult"/></returns>
    TestResult Run(TestRunner runner, EventListener logger, NUnitTestArguments testElement, ITestOrderingStrategy info);
    /// <summary>
    /// Combines the results of several runs into what the runner can report as one root.
    /// </summary>
    TestResult[] MergeResults(TestResult[] results);
    /// <summary>
    /// Makes a result from the test domain usable in the caller's domain.
    /// </summary>
    TestResult CopyToLocalDomain(TestResult fromTestsDomain);
  }
}
