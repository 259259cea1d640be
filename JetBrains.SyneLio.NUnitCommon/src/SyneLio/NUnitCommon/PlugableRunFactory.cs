/*
 * Adapts process runners to the IPlugableTestRunner interface. When a wrapper runs, it calls the
 * runner's execution handler before start. It then calls ForkInRuntime with the runner's platform
 * version and type, executable and arguments. If a handler exists, it calls AfterFinish with the
 * exit code from a finally block.
 */
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.NUnitCommon
{
    [ComponentImplementation]
    public class PlugableRunFactory
    {
        public IPlugableTestRunner[] Run(IProcessTestRunner[] run)
        {
            // One wrapper per input, in the same order; an empty input yields an empty array.
            var runners = new IPlugableTestRunner[run.Length];
            for (int i = 0; i < run.Length; i++)
                runners[i] = new RunProcessAsPlugable(run[i]);
            return runners;
        }

        private class RunProcessAsPlugable : IPlugableTestRunner
        {
            private readonly IProcessTestRunner myRunner;

            public RunProcessAsPlugable(IProcessTestRunner runner)
            {
                myRunner = runner;
            }

            public int Run()
            {
                var finishArgs = new AfterProcessFinishedArgs();
                var handler = myRunner.GetExecutionHandler();
                // A null handler is tolerated; BeforeStart runs before the try, so if it throws,
                // AfterFinish is skipped.
                if (handler != null) handler.BeforeStart();
                try
                {
                    var info = (IPlatfromTypeInfo) myRunner;
                    finishArgs.ExitCode = RunInRuntime.ForkInRuntime(
                        info.PlatformVersion,
                        info.PlatformType,
                        myRunner.Executable,
                        myRunner.Arguments);
                }
                finally
                {
                    // If ForkInRuntime throws, the handler still sees ExitCode -1 and the
                    // exception then propagates.
                    if (handler != null) handler.AfterFinish(finishArgs);
                }
                // Read after AfterFinish, so a handler that sets ExitCode changes the returned
                // value.
                return finishArgs.ExitCode;
            }

            private class AfterProcessFinishedArgs : IAfterFinishArguments
            {
                public int ExitCode
                {
                    get
                    {
                        return myExitCode;
                    }
                    set
                    {
                        myExitCode = value;
                    }
                }

                private int myExitCode = -1;
            }
        }
    }
}
