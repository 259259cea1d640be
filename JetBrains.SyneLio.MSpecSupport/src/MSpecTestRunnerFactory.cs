/*
 * Creates a test runner for runs that carry MSpec plugin settings. It loads those settings through
 * MSpecArgumentsPluginType and has MSpecTargetGenerator build the mspec.exe process. It then wraps
 * that process in a runner with no pluggable parts. Without MSpec settings it returns null.
 */
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using log4net;

namespace JetBrains.SyneLio.MSpecSupport
{
  [ComponentImplementation]
  public class MSpecTestRunnerFactory : ITestRunnerFactory, IPriority
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly MSpecArgumentsPluginType myType;
    private readonly MSpecTargetGenerator myGen;

    public MSpecTestRunnerFactory(MSpecArgumentsPluginType type, MSpecTargetGenerator gen)
    {
      myType = type;
      myGen = gen;
    }

    public int Priority 
    {
      get { return 5000; }
    }

    /// <summary>
    /// Minimal ITestRunner holding exactly one process runner and no pluggable runners.
    /// </summary>
    private class MSTestExeRunner : ITestRunner
    {
      private readonly IProcessTestRunner myRunner;

      public MSTestExeRunner(IProcessTestRunner runner)
      {
        myRunner = runner;
      }

      public IPlugableTestRunner[] PlugableRunner
      {
        get { return new IPlugableTestRunner[0]; }
      }

      public IProcessTestRunner[] ProcessRunner
      {
        // A new one-element array on each call.
        get { return new[] {myRunner}; }
      }
    }

    public ITestRunner CreateRunner(ITestRunArguments args)
    {
      var mspecTestArgz = myType.Load(args);
      if (mspecTestArgz == null)
      {
        LOG.Debug("No IMSpecArguments found");
        return null;
      }

      // A CommandLineParseException for missing assemblies or a missing mspec.exe propagates from
      // here to the caller.
      var processRunner = myGen.GenerateTargetContent(mspecTestArgz);
      return new MSTestExeRunner(processRunner);
    }
  }
}
