/*
 * Disposes an AssemblyTest as a TryOneAssembly step, so an unexpected failure during disposal is
 * reported against that assembly. The factory builds such steps from its injected dependencies.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class DisposeOneAssembly : TryOneAssemblyTest
  {
    public DisposeOneAssembly(ITextMessage message, IBuildStatusServiceMessage errorReporter, ITestRunArguments testRunArguments, AssemblyTest disposable)
      : base(message, errorReporter, testRunArguments, disposable)
    {
    }

    protected override int Action(AssemblyTest test)
    {
      // Dispose tears down the test domain, and the AssemblyTest can be loaded again afterwards.
      test.Dispose();
      return 0;
    }
  }

  [ComponentImplementation]
  public class DisposeOneAssemblyActionFactory : ActionFactoryBase
  {
    public DisposeOneAssemblyActionFactory(ITextMessage message, ITestRunArguments testArgs, IBuildStatusServiceMessage errorReporter)
      : base(message, testArgs, errorReporter)
    {
    }

    public DisposeOneAssembly Create(AssemblyTest test)
    {
      return new DisposeOneAssembly(myMessage, myErrorReporter, myTestArgs, test);
    }
  }
}
