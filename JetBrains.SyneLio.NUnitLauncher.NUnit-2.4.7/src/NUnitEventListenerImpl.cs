/*
 * Maps NUnit 2.4 results onto TestRunResult and prefixes problem messages with the failure site
 * for the shared base listener. Not-run states count as Ignored only when ResultState is Success.
 * Otherwise failure site decides. Parent failures count as Success, and everything else unmatched
 * is Failed.
 */
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using NUnit.Core;
using JetBrains.SyneLio.NUnitCommon;
using log4net;

namespace JetBrains.SyneLio.NUnitLauncher
{
	[ComponentImplementation]
	public class NUnitEventListenerImpl : NUnitEventListenerBase
	{
		private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

		public NUnitEventListenerImpl(IFlushable flush, ITestMessage myLogger, ITextMessage myMessage, ITestListener[] myExtra) : base(flush, myLogger, myMessage, myExtra)
		{
		}

		/// <summary>
		/// Example: RunState Runnable, ResultState Ignored, FailureSite Test gives Ignored. The
		/// same result with FailureSite Parent skips the inner cases and gives Success via the
		/// final check.
		/// </summary>
		protected override TestRunResult ProcessTestResult(TestResult result)
		{
			LOG.DebugFormat("TestFinished: ResultState:{0}, RunState:{1}, FailureSite:{2}, message:{3}, stacktrace:{4}, name:{5}, description:{6}",
				result.ResultState, result.RunState, result.FailureSite, result.Message, result.StackTrace, result.Name, result.Description);

			switch (result.RunState)
			{
				case RunState.Ignored: /*[Ignored]*/
				case RunState.NotRunnable: /*[Ignored] invalid test fixture*/
				case RunState.Skipped: /*[Ignored] ExplicitAttribute*/
					// A not-run test whose ResultState is not Success, such as an invalid fixture
					// with Failure, is reported Failed rather than Ignored.
					return result.ResultState == ResultState.Success
					       	? TestRunResult.Ignored
					       	: TestRunResult.Failed;

				default:
					switch (result.ResultState)
					{
						case ResultState.Success:
							/* Success */
							return TestRunResult.Success;
						case ResultState.Failure:
							/* Failure */
							return TestRunResult.Failed;
						case ResultState.Ignored:
							if (result.FailureSite == FailureSite.Test)
							{
								/* Ignored */
								return TestRunResult.Ignored;
							}
							break;
						default:
							break;
					}
					// Reached for Ignored outside the test itself and for any other ResultState.
					return result.FailureSite == FailureSite.Parent
					       	? TestRunResult.Success
					       	: TestRunResult.Failed;
			}
		}

		/// <summary>
		/// Sites not listed, such as Test or Parent, add no prefix.
		/// </summary>
		private static string CreateExtraMessage(TestResult result)
		{
			switch (result.FailureSite)
			{
				case FailureSite.SetUp:
					return "SetUp method failed. ";
				case FailureSite.TearDown:
					return "TearDown method failed. ";
				case FailureSite.Invoke:
					return "Unknown error occoured. ";
				case FailureSite.Child:
					return "Test(s) failed. ";
				default:
					return string.Empty;
			}
		}

		/// <summary>
		/// The prefix goes before the base message, e.g. "SetUp method failed. " followed by the
		/// base text.
		/// </summary>
		protected override string CreateTestProblemMessage(TestResult result)
		{
			return CreateExtraMessage(result) + base.CreateTestProblemMessage(result);
		}
	}
}
