/*
 * Turns test run arguments carrying MSTestExe settings into a runner backed by one external
 * process. It loads the settings through the plugin type and has MSTestTargetGenerator build the
 * process description. That description is wrapped in a small ITestRunner. Runs without those
 * settings get null.
 */
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.Container;

namespace JetBrains.SyneLio.MSTestSupport.Executable
{
	[ComponentImplementation]
  public class MSTestExeTestRunnerFactory : ITestRunnerFactory, IPriority
  {
    private readonly MSTestExeArgumentsPluginType myType;
    private readonly MSTestTargetGenerator myGen;    

    public MSTestExeTestRunnerFactory(MSTestExeArgumentsPluginType type , MSTestTargetGenerator gen)
    {
      myType = type;
      myGen = gen;
    }

    public int Priority
    {
      get { return 5000; }
    }

    public ITestRunner CreateRunner(ITestRunArguments args)
    {
      IMSTestExeArguments mstestArgs = myType.Load(args);
      // No MSTestExe plugin in args means no runner.
      if (mstestArgs == null) return null;      

      // Generating the target deletes any old results file and resolves the assemblies again on
      // each CreateRunner call.
      return new MSTestExeRunner(myGen.GenerateTargetContent(mstestArgs));
    }

    /// <summary>
    /// Offers no in-process runners and exactly one process runner. Both arrays are built anew on
    /// each get.
    /// </summary>
    class MSTestExeRunner : ITestRunner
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
        get { return new IProcessTestRunner[]{myRunner}; }
      }
    }
  }
}
