/*
 * Describes the external mstest.exe process to launch and imports its results once it ends. The
 * host reads Executable and Arguments to start the process, then uses the execution handler, which
 * is this same object. BeforeStart does nothing. AfterFinish hands the results file to the import
 * service if the file exists.
 */
using System.IO;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.MSTestSupport.Executable
{
	/// <summary>
	/// Built by MSTestTargetGenerator with an absolute results path and the full switch list.
	/// </summary>
	internal class MSTestExeProcess : IProcessTestRunner, IRunProcess, IPlatfromTypeInfo, IExecutionHandler
	{
		private readonly IImportMSTestsServiceMessage myMessage;
		private readonly string myExecutable;
    private readonly string[] myArguments;
    private readonly string myResultsFile;

    public MSTestExeProcess(IImportMSTestsServiceMessage message, string executable, string[] arguments, string resultsFile)
		{
			myExecutable = executable;
			myMessage = message;
			myArguments = arguments;
      myResultsFile = resultsFile;
    }

    #region Implementation of IProcessTestRunner

    public bool IsPureTestRunnerProcess
    {
      get { return true; }
    }

    public string Executable
    {
      get { return myExecutable; }
    }

    public string[] Arguments
    {
      get { return myArguments; }
    }

    public PlatformType PlatformType
    {
      // Fixed to X86 whatever the run arguments ask for.
      get { return PlatformType.X86; }
    }

    public PlatformVersion PlatformVersion
    {
      // The enum's zero value.
      get { return default(PlatformVersion); }
    }

    public IExecutionHandler GetExecutionHandler()
    {
      return this;
    }

    #endregion

    #region Implementation of IExecutionHandler

    public EnvironmentArg[] AddtitionalEnvironment
    {
      // A new empty array on each get, so no variables are added to the child environment.
      get { return new EnvironmentArg[0]; }
    }

    public void BeforeStart()
    {      
    }

    public void AfterFinish(IAfterFinishArguments argz)
    {            
      // If mstest.exe wrote no results file, nothing is imported and no message is sent. The exit
      // information in argz is not read.
      if (File.Exists(myResultsFile))
        myMessage.ImportReport(myResultsFile);
    }

    #endregion
  }
}
