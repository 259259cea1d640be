/*
 * Step that runs one assembly's tests with NUnit, passing the shared event listener and the
 * ordering strategy of the current pass. It always returns 0, so failures are counted later by
 * ProcessResultAction rather than here.
 */
using System;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using NUnit.Core;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnitLauncher
{
    public class RunTestAction : TryOneAssemblyTest
    {
        private readonly NUnitEventListener myListener;
        private readonly ITestOrderingStrategy myStrategy;
        private readonly bool myIsRecentTestMode;

        public RunTestAction(
            JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage message,
            JetBrains.BuildServer.CommonLoggers.Messages.IBuildStatusServiceMessage errorReporter, ITestRunArguments testRunArguments,
            NUnitEventListener listener, AssemblyTest test,
            ITestOrderingStrategy strategy, bool isRecentTestMode)
            : base(message, errorReporter, testRunArguments, test)
        {
            myListener = listener;
            myIsRecentTestMode = isRecentTestMode;
            myStrategy = strategy;
        }

        protected override int Action(AssemblyTest test)
        {
            // The object returned by RecentTestMode is disposed after test.Run, even when Run
            // throws, so whatever it sets up is scoped to this call.
            using (myListener.RecentTestMode(myIsRecentTestMode))
            {
                test.Run(myListener, myStrategy);
            }
            return 0;
        }
    }
}
