/*
 * Adapts the shared listener base to NUnit 2.5 result states. ProcessTestResult reduces each
 * result to Success, Failed or Ignored. Problem messages gain a prefix naming the stage that
 * failed.
 */
using System;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation]
  [Serializable]
  public class NUnitListenerImpl : NUnitEventListenerBase
  {
    public NUnitListenerImpl(IFlushable flush, ITestMessage myLogger, ITextMessage myMessage,
                             ITestListener[] myExtra)
      : base(flush, myLogger, myMessage, myExtra)
    {
    }

    /// <summary>
    /// Inconclusive, NotRunnable, Skipped and Ignored count as Ignored, and Error counts as Failed.
    /// A Failure caused by the parent counts as Ignored. Any other Failure, and any state not
    /// listed, counts as Success when the failure site is Child and as Failed otherwise.
    /// </summary>
    protected override TestRunResult ProcessTestResult(TestResult result)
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
          if (result.FailureSite == FailureSite.Parent)
            return TestRunResult.Ignored;
          break;
      }
      return result.FailureSite == FailureSite.Child
               ? TestRunResult.Success
               : TestRunResult.Failed;
    }

    /// <summary>
    /// Sites other than SetUp, TearDown and Test, such as Parent or Child, get no prefix.
    /// </summary>
    private static string CreateExtraMessage(TestResult result)
    {
      switch (result.FailureSite)
      {
        case FailureSite.SetUp:
          return "SetUp method failed. ";
        case FailureSite.TearDown:
          return "TearDown method failed. ";
        case FailureSite.Test:
          return "Test(s) failed. ";
        default:
          return string.Empty;
      }
    }

    protected override string CreateTestProblemMessage(TestResult result)
    {
      return NUnitListenerImpl.CreateExtraMessage(result) + base.CreateTestProblemMessage(result);
    }
  }
}
