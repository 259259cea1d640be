/*
 * Creates a test runner for generic process runs. It reads the plugin arguments from the test run
 * arguments and passes them to the target generator. The resulting process is then wrapped in a
 * runner that has no pluggable runners and exactly one process runner. Runs without GenericProcess
 * arguments get null, so other factories can handle them.
 */
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using System.Xml.Serialization;
using log4net;

namespace JetBrains.SyneLio.GenericProcessSupport
{
  [ComponentImplementation]
  public class GenericProcessRunnerFactory: ITestRunnerFactory, IPriority
  {
    private readonly GenericProcessArgumentsPluginType myType;
    private readonly GenericProcessTargetGenerator myGen;
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public GenericProcessRunnerFactory(GenericProcessArgumentsPluginType type, GenericProcessTargetGenerator gen)
    {
      myType = type;
      myGen = gen;
    }

    public int Priority
    {
      get { return 5000 ; }
    }

    public ITestRunner CreateRunner(ITestRunArguments args)
    {
      var arguments = myType.Load(args);
      // Null here means the run carries no GenericProcess plugin.
      if (arguments == null)
      {
        LOG.Debug("No Generic Process arguments found");
        return null;
      }

      // Any CommandLineParseException from a missing executable propagates out of CreateRunner.
      return new GenericProcessRunenr(myGen.GenerateTargetContent(arguments));
    }

    private class GenericProcessRunenr: ITestRunner
    {
      private readonly IProcessTestRunner myRunner;

      public GenericProcessRunenr(IProcessTestRunner runner)
      {
        myRunner = runner;
      }

      public IPlugableTestRunner[] PlugableRunner
      {
        get { return new IPlugableTestRunner[0];}
      }

      public IProcessTestRunner[] ProcessRunner
      {
        // Builds a new one-element array on each read.
        get { return new[] {myRunner}; }
      }
    }
  }
}
