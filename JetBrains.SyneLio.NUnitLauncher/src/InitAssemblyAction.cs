/*
 * Creates the AssemblyTest for one assembly file and appends it to a list the caller supplies,
 * running inside TryOneAssembly.Do so that a failure is reported against the file's full path. The
 * test is only constructed here; its domain is loaded later by LoadTestDomainAction.
 */
using System;
using System.Collections;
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
  public class InitAssemblyAction : TryOneAssembly
  {
    private readonly AssemblyTestFactory myFactory;
    private readonly NUnitTestArguments myArgs;
    private readonly ArrayList myList;
    private readonly string myAssemblyFile;

    public InitAssemblyAction(ITextMessage message, IBuildStatusServiceMessage errorReporter, ITestRunArguments testRunArguments, NUnitTestArguments args, String assemblyFile, AssemblyTestFactory factory, ArrayList list)
      :base(errorReporter, message, testRunArguments)
    {
      myArgs = args;
      myAssemblyFile = assemblyFile;
      myFactory = factory;
      myList = list;
    }

    protected override string CurrentAssemblyPath
    {
      get { return FileUtil.FullPath(myAssemblyFile); }
    }

    protected override int Action()
    {
      AssemblyTest assemblyTest = myFactory.CreateLoaded(myArgs, myAssemblyFile);
      // The list belongs to the caller; a test is added only if creating it did not throw.
      myList.Add(assemblyTest);
      return 0;
    }

  }
}
