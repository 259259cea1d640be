/*
 * Builds an InitAssemblyAction for one assembly file from the shared message sink, test arguments
 * and AssemblyTestFactory, plus the caller's list that collects created tests and that assembly's
 * NUnit arguments.
 */
using System;
using System.Collections;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation]
  public class LoadAssembliesActionFactory : ActionFactoryBase
  {
    private readonly AssemblyTestFactory myFactory;
    /// <summary>
    /// The same reporter the base class keeps in myErrorReporter; CreateAction passes this copy.
    /// </summary>
    private readonly IBuildStatusServiceMessage errorReporter;

    public LoadAssembliesActionFactory(ITextMessage message, ITestRunArguments testArgs, AssemblyTestFactory factory, IBuildStatusServiceMessage errorReporter)
      : base(message, testArgs, errorReporter)
    {
      myFactory = factory;
      this.errorReporter = errorReporter;
    }

    public InitAssemblyAction CreateAction(ArrayList assemblies,
                                        String assemblyFile, NUnitTestArguments args)
    {
      return new InitAssemblyAction(myMessage, errorReporter, myTestArgs, args, assemblyFile, myFactory, assemblies);
    }
  }
}
