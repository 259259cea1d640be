/*
 * Serves implicit configuration requests. For the runner name "MSTest" it returns a new
 * MSTestExeImplicitParameters sharing this component's plugin type, and for any other name it
 * returns null.
 */
using JetBrains.Container;
using JetBrains.BuildServer.NAntLoggers.CommandLine.Implicit;

namespace JetBrains.SyneLio.MSTestSupport.Executable
{
  #region class : MSTestSyneLioImplicitParametersParser

  [ComponentImplementation]
  public class MSTestSyneLioImplicitParametersParser : ISyneLioImplicitConfigrationParser
  {
    private readonly MSTestExeArgumentsPluginType myType;

    public MSTestSyneLioImplicitParametersParser(MSTestExeArgumentsPluginType type)
    {
      myType = type;
    }

    #region Implementation of ISyneLioImplicitConfigrationParser

    public ISyneLioImplicitConfigurationParameters CreateParametersObject(string runnerName)
    {
      // Case-sensitive, so "mstest" gets null here, unlike the case-insensitive check in
      // MSTestArgumentsParser.
      if (runnerName != "MSTest") return null;
      return new MSTestExeImplicitParameters(myType);
    }

    #endregion
  }

  #endregion
}
