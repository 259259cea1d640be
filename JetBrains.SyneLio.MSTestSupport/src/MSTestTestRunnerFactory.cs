/*
 * Creates MSTest launchers for the test runner framework when the given arguments load as MSTest
 * parameters. The container, both loggers and the plugin type come in through the constructor, and
 * Priority always reports 50. CreateRunner returns null when MSTestPluginType.Load yields anything
 * other than MSTestRunParameters. Otherwise it returns an MSTestLauncher built from those
 * parameters.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.MSTestSupport
{
  [ComponentImplementation]
  public class MSTestTestRunnerFactory : ITestRunnerFactory, IPriority
  {
    private readonly IContainer myContainer;
    private readonly ITextMessage myTextLogger;
    private readonly ITestMessage myTestLogger;
    private readonly MSTestPluginType myPluginType;

    public MSTestTestRunnerFactory(IContainer container, ITextMessage textLogger, ITestMessage testLogger, MSTestPluginType pluginType)
    {
      myPluginType = pluginType;
      myContainer = container;
      myTextLogger = textLogger;
      myTestLogger = testLogger;
    }

    public int Priority
    {
      get { return 50; }
    }

    public ITestRunner CreateRunner(ITestRunArguments myArguments)
    {
      var parameters = myPluginType.Load(myArguments) as MSTestRunParameters;
      return parameters == null ? null : new MSTestLauncher(myContainer, myArguments, parameters, myTestLogger, myTextLogger);
    }
  }
}
