/*
 * Shared base for the action factories: it holds the message sink, the test run arguments and the
 * build status reporter that derived factories pass into each action they create.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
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
