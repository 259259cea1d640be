/*
 * Builds test run arguments for an implicitly configured MSTest run. The property binder first
 * fills the owned Arguments object through its sub-properties. CreateArguments then packs those
 * settings as an MSTestExe plugin into a new TestRunArguments marked MSIL, VER_10.
 */
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils.Runtime;
using JetBrains.BuildServer.NAntLoggers.CommandLine.Implicit;
using JetBrains.BuildServer.CommonLoggers.Binder;

namespace JetBrains.SyneLio.MSTestSupport.Executable
{
  #region class : MSTestExeSyneLioImplicitParameters

  public class MSTestExeImplicitParameters : ISyneLioImplicitConfigurationParameters
  {
    private readonly MSTestExeArgumentsPluginType myType;

    public MSTestExeImplicitParameters(MSTestExeArgumentsPluginType type)
    {
      myType = type;
    }

    #region Implementation of ISyneLioImplicitConfigurationParameters

    /// <summary>
    /// Exposes the one settings object for nested binding. The same instance is read by
    /// CreateArguments.
    /// </summary>
    [SubPropertyBindAttribute]
    public MSTestExeArguments Arguments
    {
      get { return myArguments; }
    }

    public ITestRunArguments CreateArguments()
    {
      var argz = new TestRunArguments();
      argz.PlatformType = PlatformType.MSIL;
      argz.PlatformVersion = PlatformVersion.VER_10;

      // Saved through the shared plugin type, so MSTestExeTestRunnerFactory can load it back under
      // the same plugin name.
      argz.AddPlugin(myType.Save(Arguments));
      return argz;
    }

    #endregion

    #region My fields and properies

    private readonly MSTestExeArguments myArguments = new MSTestExeArguments();

    #endregion
  }

  #endregion
}
