/*
 * Creates LoadTestDomainAction steps for a given AssemblyTest, passing along the message sink,
 * test run arguments and build status reporter injected into the factory.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation]
  public class LoadTestDomainActionFactory : ActionFactoryBase
  {
    public LoadTestDomainActionFactory(ITextMessage message, ITestRunArguments testArgs, IBuildStatusServiceMessage errorReporter) : base(message, testArgs, errorReporter)
    {
    }

    public LoadTestDomainAction Create(AssemblyTest test)
    {
      return new LoadTestDomainAction(myMessage, myErrorReporter, myTestArgs, test);
    }
  }
}
