/*
 * Creates the AssemblyTest for one assembly file and appends it to a list owned by the caller. It
 * runs as a TryOneAssembly step, so a failure is reported against that assembly's full path.
 */
using System.Collections;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class InitAssemblyAction : TryOneAssembly
  {
    private readonly AssemblyTestFactory myFactory;
    private readonly ArrayList myList;
    private readonly string myAssemblyFile;
    private readonly NUnitTestArguments myArgs;

    public InitAssemblyAction(ITextMessage message, IBuildStatusServiceMessage errorReporter, ITestRunArguments testRunArguments, NUnitTestArguments args, string assemblyFile, AssemblyTestFactory factory, ArrayList list) : base(errorReporter, message, testRunArguments)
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
      AssemblyTest assembly = myFactory.CreateLoaded(myArgs, myAssemblyFile);
      // Appended only after creation succeeds. The domain is not loaded here; LoadTestDomain loads
      // it.
      myList.Add(assembly);
      return 0;
    }
  }
}
