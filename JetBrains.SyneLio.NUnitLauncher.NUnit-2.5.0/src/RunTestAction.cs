/*
 * A per-assembly action that runs an AssemblyTest's tests with the shared NUnit event listener and
 * a given ordering strategy.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher {


	public class RunTestAction : TryOneAssemblyTest {

		readonly NUnitEventListener myListener;
		readonly ITestOrderingStrategy myStrategy;
		readonly bool myIsRecentTestMode;

		public RunTestAction(ITextMessage message, IBuildStatusServiceMessage errorReporter,
			ITestRunArguments testRunArguments, NUnitEventListener listener,
			AssemblyTest test, ITestOrderingStrategy strategy, bool isRecentTestMode) : base(message, errorReporter, testRunArguments, test) {
			myListener = listener;
		    myIsRecentTestMode = isRecentTestMode;
		    myStrategy = strategy;
		}

		/// <summary>
		/// Recent-test mode is switched on the listener for the run and disposed afterward, even on
		/// an exception. Returning 0 means running adds nothing to the failure total.
		/// </summary>
		protected override int Action(AssemblyTest test) {
			using(myListener.RecentTestMode(myIsRecentTestMode)) {
				test.Run(myListener, myStrategy);
			}
			return 0;
		}
	}
}
