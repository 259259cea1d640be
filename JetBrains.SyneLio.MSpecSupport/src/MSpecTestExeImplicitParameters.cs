/*
 * Collects MSpec settings bound from implicit configuration and packs them into test-run arguments
 * as a saved MSpec plugin.
 */
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.BuildServer.NAntLoggers.CommandLine.Implicit;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.MSpecSupport {
  public class MSpecTestExeImplicitParameters : ISyneLioImplicitConfigurationParameters {
    private readonly MSpecArgumentsPluginType myType;
    private readonly MSpecArguments myArguments = new MSpecArguments();

    public MSpecTestExeImplicitParameters(MSpecArgumentsPluginType type) {
      myType = type;
    }

    /// <summary>
    /// SubPropertyBind lets the binder fill the nested MSpecArguments properties through this
    /// getter.
    /// </summary>
    [SubPropertyBind]
    public MSpecArguments Arguments
    {
      get { return myArguments; }
    }

    public ITestRunArguments CreateArguments()
    {
      var args = new TestRunArguments();
      // These run-level values are fixed here; the launched process takes bitness and runtime from
      // the plugin's own settings instead.
      args.PlatformType = PlatformType.X86;
      args.PlatformVersion = PlatformVersion.VER_10;
      args.AddPlugin(myType.Save(Arguments));
      return args;
    }
  }
}
