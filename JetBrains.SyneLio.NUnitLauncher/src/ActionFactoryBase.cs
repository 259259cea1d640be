/*
 * Holds the message sink, test run arguments and build status reporter that each derived action
 * factory passes into the actions it creates; all three are set once in the constructor.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class ActionFactoryBase
  {
    protected readonly ITextMessage myMessage;
    protected readonly ITestRunArguments myTestArgs;
    protected readonly IBuildStatusServiceMessage myErrorReporter;

    public ActionFactoryBase(ITextMessage message, ITestRunArguments testArgs, IBuildStatusServiceMessage errorReporter)
    {
      myMessage = message;
      myErrorReporter = errorReporter;
      myTestArgs = testArgs;
    }
  }
}
