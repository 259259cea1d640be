/*
 * Immutable description of one mspec.exe launch: executable path, argument array, target bitness
 * and runtime. It serves as its own execution handler. That handler adds no environment variables
 * and does nothing before start or after finish.
 */
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.MSpecSupport {
  class MSpecProcess : IProcessTestRunner, IRunProcess, IPlatfromTypeInfo, IExecutionHandler {
    private readonly PlatformType myBitness;
    private readonly PlatformVersion myRuntime;
    private readonly string myExecutable;
    private readonly string[] myArguments;

    public MSpecProcess(PlatformType bitness, PlatformVersion runtime, string executable, string[] arguments) {
      myBitness = bitness;
      myRuntime = runtime;
      myExecutable = executable;
      // The array is stored as passed rather than copied, so later changes by the caller would
      // show through Arguments.
      myArguments = arguments;
    }

    public bool IsPureTestRunnerProcess
    {
      get { return true; }
    }

    public string Executable {
      get { return myExecutable; }
    }

    public string[] Arguments {
      get { return myArguments; }
    }

    public PlatformType PlatformType {
      get { return myBitness; }
    }

    public PlatformVersion PlatformVersion {
      get { return myRuntime; }
    }

    public IExecutionHandler GetExecutionHandler() {
      return this;
    }

    public EnvironmentArg[] AddtitionalEnvironment {
      // A fresh empty array on each call, so no extra environment is applied.
      get { return new EnvironmentArg[0]; }
    }

    public void BeforeStart() {
    }

    public void AfterFinish(IAfterFinishArguments argz) {
    }
  }
}
