/*
 * A container component that holds the shared message sink, error reporter, run arguments,
 * formatter and NUnit arguments, and builds a ProcessResultAction for each AssemblyTest.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher {
	[ComponentImplementation]
	public class ProcessResultActionFactory : ActionFactoryBase {
		readonly IFormatter myFormatter;
		readonly NUnitArguments myNUnitArgs;

		public ProcessResultActionFactory(ITextMessage message, IBuildStatusServiceMessage errorReporter,
			ITestRunArguments testArgs, IFormatter formatter, NUnitArguments nUnitArgs)
			: base(message, testArgs, errorReporter) {
			myFormatter = formatter;
			myNUnitArgs = nUnitArgs;
		}

		/// <summary>
		/// A new action is made per call, so no state carries over from one assembly to the next.
		/// </summary>
		public ProcessResultAction Create(AssemblyTest test) {
			return new ProcessResultAction(myMessage, myErrorReporter, myTestArgs, myFormatter, myNUnitArgs, test);
		}
	}
}
