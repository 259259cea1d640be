/*
 * Loads the test domain of one AssemblyTest as a step guarded by TryOneAssemblyTest, so a failure
 * while creating the domain or loading the tests is reported with the assembly's target runtime
 * and rethrown as LoggedBuildException. The factory creates one action per test with the shared
 * message sink, arguments and reporter.
 */
using System;
using System.Runtime.Remoting;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using NUnit.Core;
using NUnit.Util;
using JetBrains.SyneLio.Utils.PE;
using JetBrains.SyneLio.Utils.Runtime;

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
      // Throws InvalidOperationException if the test is already loaded and not yet disposed.
      test.LoadTestDomain();
      return 0;
    }
  }

  [ComponentImplementation]
  public class LoadTestDomainActionFactory : ActionFactoryBase
  {
    public LoadTestDomainActionFactory(ITextMessage message, ITestRunArguments testArgs, IBuildStatusServiceMessage errorReporter)
      : base(message, testArgs, errorReporter)
    {
    }

    public LoadTestDomainAction Create(AssemblyTest test)
    {
      return new LoadTestDomainAction(myMessage, myErrorReporter, myTestArgs, test);
    }
  }
}
