/*
 * Supplies implicit configuration for the runner named "GenericProcess". The parser returns a
 * parameters object only for that name. That object exposes one GenericProcessArguments instance
 * for sub-property binding and later packs it into fresh TestRunArguments as a plugin.
 */
using JetBrains.BuildServer.CommonLoggers.Binder;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils.Runtime;
using JetBrains.BuildServer.NAntLoggers.CommandLine.Implicit;

namespace JetBrains.SyneLio.GenericProcessSupport
{
  [ComponentImplementation]
  public class GenericProcessSyneLioImplicitParametersParser : ISyneLioImplicitConfigrationParser
  {
    private readonly GenericProcessArgumentsPluginType myType;

    public GenericProcessSyneLioImplicitParametersParser(GenericProcessArgumentsPluginType type)
    {
      myType = type;
    }

    public ISyneLioImplicitConfigurationParameters CreateParametersObject(string runnerName)
    {
      // Ordinal, case-sensitive comparison; every other runner name gets null.
      if (runnerName != "GenericProcess")
        return null;

      return new GenericProcessImplicitParameters(myType);
    }
  }

  public class GenericProcessImplicitParameters : ISyneLioImplicitConfigurationParameters
  {
    private readonly GenericProcessArgumentsPluginType myType;
    /// <summary>
    /// Created once per parameters object, so the instance filled by binding is the same one
    /// CreateArguments saves.
    /// </summary>
    private readonly GenericProcessArguments myArguments = new GenericProcessArguments();

    public GenericProcessImplicitParameters(GenericProcessArgumentsPluginType type)
    {
      myType = type;
    }

    [SubPropertyBind]
    public GenericProcessArguments Arguments
    {
      get { return myArguments; }
    }

    public ITestRunArguments CreateArguments()
    {
      var argz = new TestRunArguments();
      // The outer run arguments get fixed MSIL and VER_10 values, while the process's own bitness
      // and runtime travel inside the plugin.
      argz.PlatformType = PlatformType.MSIL;
      argz.PlatformVersion = PlatformVersion.VER_10;
      argz.AddPlugin(myType.Save(Arguments));
      return argz;
    }
  }
}
