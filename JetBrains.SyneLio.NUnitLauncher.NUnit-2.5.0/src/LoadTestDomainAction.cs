/*
 * Loads the test domain of an AssemblyTest as a TryOneAssembly step, so a load failure is reported
 * with the assembly's runtime details and rethrown as LoggedBuildException.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class LoadTestDomainAction : TryOneAssemblyTest
  {
    public LoadTestDomainAction(ITextMessage message, IBuildStatusServiceMessage errorReporter, ITestRunArguments testRunArguments, AssemblyTest assembly)
      : base(message, errorReporter, testRunArguments, assembly)
    {
    }

    protected override int Action(AssemblyTest test)
    {
      test.LoadTestDomain();
      return 0;
    }
  }
}
