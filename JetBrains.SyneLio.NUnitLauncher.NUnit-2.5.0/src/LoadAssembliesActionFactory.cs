/*
 * Builds InitAssemblyAction steps that share the factory's AssemblyTestFactory and the caller's
 * list.
 */
using System.Collections;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation]
  public class LoadAssembliesActionFactory : ActionFactoryBase
  {
    private readonly AssemblyTestFactory myFactory;
    /// <summary>
    /// Holds the same reporter as the inherited myErrorReporter.
    /// </summary>
    private readonly IBuildStatusServiceMessage errorReporter;

    public LoadAssembliesActionFactory(ITextMessage message, ITestRunArguments testArgs, AssemblyTestFactory factory, IBuildStatusServiceMessage errorReporter) : base(message, testArgs, errorReporter)
    {
      myFactory = factory;
      this.errorReporter = errorReporter;
    }

    /// <summary>
    /// Every action created with the same list appends to it, so the list collects one AssemblyTest
    /// per successful action.
    /// </summary>
    public InitAssemblyAction CreateAction(ArrayList assemblies, string assemblyFile, NUnitTestArguments agrs)
    {
      return new InitAssemblyAction(myMessage, errorReporter, myTestArgs, agrs, assemblyFile, myFactory, assemblies);
    }
  }
}
