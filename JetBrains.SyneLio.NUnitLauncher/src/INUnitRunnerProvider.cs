/*
 * Declares the contract for running NUnit tests in a separate AppDomain: preparing the domain,
 * loading an assembly into a runner, running with a listener and ordering strategy, merging
 * results, and bringing results back.
 */
using System;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public interface INUnitRunnerProvider
  {
    Type TestRunnerType { get; }
    void SetUpDomain(AppDomain domain);
    void LoadTest(string testAssembly, string testName, TestRunner runner);
    TestResult Run(TestRunner runner, EventListener logger, NUnitTestArguments testElement, ITestOrderingStrategy info);
    TestResult[] MergeResults(TestResult[] results);
    TestResult CopyToLocalDomain(TestResult fromTestsDomain);
  }
}
