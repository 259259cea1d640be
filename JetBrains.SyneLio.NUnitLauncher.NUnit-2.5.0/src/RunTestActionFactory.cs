/*
 * A container component holding one NUnitEventListener that every RunTestAction it creates shares;
 * each call supplies the assembly, the strategy and the recent-test flag.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher {
	[ComponentImplementation]
	public class RunTestActionFactory : ActionFactoryBase {
	    readonly NUnitEventListener myListener;
		public RunTestActionFactory(ITextMessage message, IBuildStatusServiceMessage errorReporter,
		                            ITestRunArguments testArgs, NUnitEventListener listener)
			: base(message, testArgs, errorReporter)
        {
		    myListener = listener;
		}

		/// <summary>
		/// With reordering, this is called twice per assembly: once with the selection strategy and
		/// true, then with the follow-up strategy and false.
		/// </summary>
		public RunTestAction Create(AssemblyTest test, ITestOrderingStrategy strategy, bool isRecentTestMode)
		{
			return new RunTestAction(myMessage, myErrorReporter, myTestArgs, myListener, test, strategy, isRecentTestMode);
		}
	}
}
