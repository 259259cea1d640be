/*
 * Supplies implicit-configuration parameter objects for the runner named MSpec and returns null
 * for any other runner name.
 */
using JetBrains.BuildServer.NAntLoggers.CommandLine.Implicit;
using JetBrains.Container;

namespace JetBrains.SyneLio.MSpecSupport {
  [ComponentImplementation]
  public class MSpecSyneLioImplicitParametersParser : ISyneLioImplicitConfigrationParser {
    private readonly MSpecArgumentsPluginType myType;

    public MSpecSyneLioImplicitParametersParser(MSpecArgumentsPluginType type) {
      myType = type;
    }

    public ISyneLioImplicitConfigurationParameters CreateParametersObject(string runnerName) {
      // The comparison is exact and case-sensitive, so "mspec" or "MSPEC" gets null.
      if (runnerName != "MSpec")
        return null;

      return new MSpecTestExeImplicitParameters(myType);
    }
  }
}
