/*
 * Runs tests through NUnit 2.2: it builds a filter from the test arguments, loads the assembly
 * into the given runner and runs it, and rejects addins. It also merges several root results into
 * one suite and swaps each result's test for a snapshot. The base filter is an
 * ExplicitAttributeFilter, a CategoryFilter, or both joined by AndFilter.
 */
using System;
using System.Security.Policy;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using log4net;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation]
  public class NUnitRunner : INUnitRunnerProvider
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly NUnitArguments myNUnitArguments;

    public NUnitRunner(NUnitArguments nunit)
    {
      myNUnitArguments = nunit;
    }

    [NotNull]
    static private IFilter SetUpFilter(NUnitTestArguments testElement)
    {
      if (testElement.IncludeCategories != null && testElement.IncludeCategories.Length > 0 ||
        testElement.ExcludeCategories != null && testElement.ExcludeCategories.Length > 0)
      {
        CategoryFilter filter = new CategoryFilter(testElement.IncludeCategories, testElement.ExcludeCategories);
        if (filter.IsExceludeOnlyFilter)
        {
          // if we have only exclude filter we want to run all tests before applying the filter
          var explicitFilter = new ExplicitAttributeFilter();
          return new AndFilter(explicitFilter, filter);
        }
        return filter;
      }
      return new ExplicitAttributeFilter();
    }
    public void LoadTest(string testAssembly, string testName, TestRunner runner)
    {
      // A null test means nothing loadable was found, and this is raised as a WarningException
      // rather than a BuildException.
      Test test = (testName != null) ? runner.Load(testAssembly, testName) : runner.Load(testAssembly);
      if (test == null)
        throw new WarningException(string.Format("Assembly \"{0}\" contains no tests.", testAssembly));
    }

    public TestResult Run(TestRunner runner, EventListener logger, NUnitTestArguments args,
                          ITestOrderingStrategy info)
    {
      IFilter filter = SetUpFilter(args);
      // The strategy filter wraps the same base filter and is joined with it again, so a node must
      // pass both the strategy's fixture check and the base filter.
      if (info != null && !info.IsEmpty)
      {
        IFilter strategy = new StrategyFilter(info, filter);
        filter = new AndFilter(filter, strategy);
      }

      runner.Filter = filter;
      return runner.Run(logger);
    }

    public Type TestRunnerType
    {
      get
      {
        return typeof(MyRemoteTestRunner);
      }
    }

    public void SetUpDomain(AppDomain domain)
    {
      if (myNUnitArguments.Addins.Length > 0)
      {
        LOG.Error("Can't use NUnit addins under NUnit 2.2");
        throw new BuildException("Can't use NUnit addins under NUnit 2.2");
      }
    }

    public TestResult[] MergeResults(TestResult[] results)
    {
      // Zero or one result, or a first result that is not a suite, is returned unchanged.
      // Otherwise, for example, three suite results with two children each become one suite named
      // like the first, holding all six children; non-suite results are added directly.
      if (results.Length <= 1)
        return results;

      // NUnit 2.2 only support one root test,
      // so parameter tests will be nested in TestSuiteResult
      // if there's more than one TestResult
      // all TestResult is merged into one TestSuiteResult here
      TestSuiteResult first = results[0] as TestSuiteResult;
      if (first == null)
        return results;

      TestSuiteResult result = new TestSuiteResult(first.Test, first.Name);
      foreach (TestResult parameterTest in results)
      {
        TestSuiteResult suiteResult = parameterTest as TestSuiteResult;
        if (suiteResult != null)
        {
          foreach (TestResult res in suiteResult.Results)
          {
            result.AddResult(res);
          }
        }
        else
        {
          result.AddResult(parameterTest);
        }
      }

      return new TestResult[] { result };
    }

    public TestResult CopyToLocalDomain(TestResult fromTestsDomain)
    {
      // Replaces the test of every result in the tree in place and returns that same object.
      fromTestsDomain.Accept(new TestResultTreeDomainSafeMaker());
      return fromTestsDomain;
    }
  }
}
