/*
 * Container component that holds the shared message sink, error reporter, run arguments, formatter
 * and NUnit arguments, and creates a ProcessResultAction for a given assembly test.
 * NUnitRunnerBase calls Create once per assembly in the final pass.
 */
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnitLauncher
{
    [ComponentImplementation]
    public class ProcessResultActionFactory : ActionFactoryBase
    {
        private readonly IFormatter myFormatter;
        private readonly NUnitArguments myNUnitArgs;

        public ProcessResultActionFactory(
            JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage message,
			JetBrains.BuildServer.CommonLoggers.Messages.IBuildStatusServiceMessage errorReporter, ITestRunArguments testArgs,
            IFormatter formatter, NUnitArguments nUnitArgs)
            : base(message, testArgs, errorReporter)
        {
            myFormatter = formatter;
            myNUnitArgs = nUnitArgs;
        }

        /// <summary>
        /// Each call builds a new action, while all actions share the factory's dependencies.
        /// </summary>
        public ProcessResultAction Create(AssemblyTest test)
        {
            return new ProcessResultAction(myMessage, myErrorReporter, myTestArgs, myFormatter, myNUnitArgs, test);
        }
    }
}
