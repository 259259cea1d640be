/*
 * Container component that creates a RunTestAction for each assembly and pass, with one
 * NUnitEventListener shared across all of them. NUnitRunnerBase calls Create with isRecentTestMode
 * true in the selected-tests pass and false in the pass for the remaining tests.
 */
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnitLauncher
{
    [ComponentImplementation]
    public class RunTestActionFactory : ActionFactoryBase
    {
        private readonly NUnitEventListener myListener;

        public RunTestActionFactory(JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage message, JetBrains.BuildServer.CommonLoggers.Messages.IBuildStatusServiceMessage errorReporter,
                                    ITestRunArguments testArgs,
                                    NUnitEventListener listener)
            : base(message, testArgs, errorReporter)
        {
            myListener = listener;
        }

        public RunTestAction Create(AssemblyTest test, ITestOrderingStrategy strategy, bool isRecentTestMode)
        {
            return new RunTestAction(myMessage, myErrorReporter, myTestArgs, myListener, test, strategy, isRecentTestMode);
        }
    }
}
