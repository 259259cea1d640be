/*
 * Adapts NUnit 2.2 listener callbacks to the name-based reporting of NUnitEventListenerBase,
 * passing the full names of tests and suites. A suite that failed without any executed failing
 * child is also reported as a test of its own. ProcessTestResult maps each result to Success,
 * Failed or Ignored.
 */
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.Container;
using System;
using log4net;
using NUnit.Core;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  [ComponentImplementation]
  public class NUnitEventListener : NUnitEventListenerBase, EventListener, INUnitEventListener
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public NUnitEventListener(IFlushable flush, ITestMessage myLogger, ITextMessage myMessage, ITestListener[] myExtra) : 
      base(flush, myLogger, myMessage, myExtra)
		{}

    public void TestStarted(TestCase testCase)
    {
      TestStarted(testCase.FullName);
    }

    public void TestFinished(TestCaseResult result)
    {
      base.TestFinished(result);
    }

    public void SuiteStarted(TestSuite suite)
    {
      SuiteStarted(suite.FullName);
    }

    /// <summary>
    /// True only when the suite failed while none of its executed children failed, meaning the
    /// failure belongs to the suite itself.
    /// </summary>
    private static bool ReportSuiteFailure(TestSuiteResult result)
    {
      if (!result.IsFailure)
        return false;
      foreach (TestResult test in result.Results)
      {
        if (test.Executed && test.IsFailure)
          return false;
      }
      return true;
    }

    public void SuiteFinished(TestSuiteResult result)
    {
      string fullName = result.Test.FullName;
      if (ReportSuiteFailure(result))
      {
        // Reported as a start/finish pair under the suite's own name before the suite is closed.
        this.TestStarted(fullName);
        this.TestFinished(result);
      }

      SuiteFinished(fullName, result);
    }

    protected override TestRunResult ProcessTestResult(TestResult result)
    {
      LOG.DebugFormat("TestFinished: IsFailed:{0}, Executed:{1}, message:{3}, stacktrace:{4}, name:{5}, description:{6}",
                      result.IsFailure, result.Executed, "",
                      result.Message, result.StackTrace, result.Test.FullName, result.Description);

      // A suite with any executed failing child counts as Success, because the children carry the
      // failure; for example, children [passed, failed] give Success for the suite, while an
      // executed failing suite whose children all passed gives Failed. Results that were not
      // executed become Ignored.
      TestSuiteResult testSuiteResult = result as TestSuiteResult;
      if (testSuiteResult != null)
      {
        foreach (TestResult res in testSuiteResult.Results)
        {
          if (res.IsFailure && res.Executed)
          {
            return TestRunResult.Success;
          }
        }
      }
      if (result.Executed && result.IsFailure)
        return TestRunResult.Failed;
      return result.Executed ? TestRunResult.Success : TestRunResult.Ignored;
    }
	}
}
