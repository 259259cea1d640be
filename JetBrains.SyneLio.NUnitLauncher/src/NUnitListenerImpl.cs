/*
 * Adapts NUnit results to the shared listener base by mapping NUnit result states to TestRunResult
 * values and prefixing problem messages with where the failure happened. Everything else is
 * inherited from NUnitEventListenerBase.
 */
using System;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.CommonLoggers.Util;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation,Serializable]
  public class NUnitListenerImpl : NUnitEventListenerBase
  {
    public NUnitListenerImpl(IFlushable flush, ITestMessage logger, ITextMessage message, ITestListener[] extra) : base(
      flush, logger, message, extra)
    {
    }

    protected override TestRunResult ProcessTestResult(NUnit.Core.TestResult result)
    {
      switch (result.ResultState)
      {
        case ResultState.Inconclusive:
        case ResultState.NotRunnable:
        case ResultState.Skipped:
        case ResultState.Ignored:
          return TestRunResult.Ignored;
        case ResultState.Success:
          return TestRunResult.Success;
        case ResultState.Error:
          return TestRunResult.Failed;
        case ResultState.Failure:
          // A failure caused by the parent counts as ignored; any other failure falls through to
          // the failure-site check below.
          if (result.FailureSite == FailureSite.Parent)
            return TestRunResult.Ignored;
          break;
      }
      // Reached for a Failure whose site is not Parent and for any state not listed above: a Child
      // failure site gives Failed, and every other site gives ExceptionErrored.
      return result.FailureSite == FailureSite.Child ? TestRunResult.Failed : TestRunResult.ExceptionErrored;
    }

    private static string CreateExtraMessage(NUnit.Core.TestResult result)
    {
      switch (result.FailureSite)
      {
        case FailureSite.SetUp:
          return "SetUp method failed. ";
        case FailureSite.TearDown:
          return "TearDown method failed. ";
        case FailureSite.Test:
          return "Test(s) failed. ";
      }
      // Parent, Child and any other site add no prefix.
      return String.Empty;
    }

    protected override string CreateTestProblemMessage(NUnit.Core.TestResult result)
    {
      return CreateExtraMessage(result) + base.CreateTestProblemMessage(result);
    }
  }
}
