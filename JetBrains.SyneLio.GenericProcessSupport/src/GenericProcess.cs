/*
 * Holds the executable path, argument list, bitness and runtime version chosen for one generic
 * process run, and exposes them as read-only values. The same object also acts as its own
 * execution handler, which adds no environment variables and does nothing before start or after
 * finish.
 */
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.GenericProcessSupport
{
    internal class GenericProcess : IProcessTestRunner, IRunProcess, IPlatfromTypeInfo, IExecutionHandler
    {
        private readonly PlatformType myBitness;
        private readonly PlatformVersion myRuntime;
        private readonly string myExecutable;
        private readonly string[] myArguments;

        public GenericProcess(PlatformType bitness, PlatformVersion runtime, string executable, string[] arguments)
        {
            myBitness = bitness;
            myRuntime = runtime;
            myExecutable = executable;
            myArguments = arguments;
        }
        /// <summary>
        /// Always true for this runner.
        /// </summary>
        public bool IsPureTestRunnerProcess
        {
          get { return true; }
        }

        public string Executable
        {
            get { return myExecutable; }
        }

        public string[] Arguments
        {
            get { return myArguments; }
        }

        public PlatformType PlatformType
        {
            get { return myBitness; }
        }

        public PlatformVersion PlatformVersion
        {
            get { return myRuntime; }
        }
        /// <summary>
        /// Returns this instance, so the empty BeforeStart and AfterFinish below are the hooks the
        /// caller runs.
        /// </summary>
        public IExecutionHandler GetExecutionHandler()
        {
          return this;
        }

        /// <summary>
        /// Builds a new empty array on each read.
        /// </summary>
        public EnvironmentArg[] AddtitionalEnvironment
        {
          get { return new EnvironmentArg[0]; }
        }

        public void BeforeStart()
        {
        }

        public void AfterFinish(IAfterFinishArguments argz)
        {
        }
    }
}
