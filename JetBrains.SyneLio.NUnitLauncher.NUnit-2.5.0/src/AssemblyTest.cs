/*
 * Wraps one test assembly for a run. LoadTestDomain builds an NUnitTestDomain for the assembly and
 * its config, sets it up through the runner provider, creates a test runner in it and loads the
 * tests. Run executes the loaded tests while standard outputs are captured, and keeps a copy of
 * each result. TestResults merges all kept results through the provider. Dispose tears down the
 * domain so the object can be loaded again.
 */
using System;
using System.Collections;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.CommonLoggers.Util;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.Utils;
using log4net;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  public class AssemblyTest : DisposableHandler
  {
    private readonly INUnitRunnerProvider myProvider;
    private readonly NUnitTestArguments myTestElement;
    private readonly string myAssemblyFile;
    private readonly ITextMessage myMessage;
    private NUnitTestDomain myTestDomain;
    private TestRunner myTestRunner;
    private readonly ITestMessage myTestMessage;
    private readonly IFlushable myFlush;
    private readonly IAgentUtil myUtil;
    private bool myLoaded;
    private readonly ArrayList myTestResults = new ArrayList();
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public AssemblyTest(INUnitRunnerProvider provider, string assemblyFile, NUnitTestArguments testElement, ITextMessage message, ITestMessage testMessage, IFlushable flush, IAgentUtil util)
    {
      myAssemblyFile = assemblyFile;
      myTestMessage = testMessage;
      myFlush = flush;
      // Message sink wrapped once and shared by the test domain, the output capturer and the
      // unhandled exception logger.
      myMessage = new SerializableTextMessage(message);
      myProvider = provider;
      myTestElement = testElement;
      myUtil = util;
      myLoaded = false;
    }

    public NUnitTestArguments TestElement
    {
      get { return myTestElement; }
    }

    public string AssemblyFile
    {
      get { return myAssemblyFile; }
    }

    public void LoadTestDomain()
    {
      // Cleared first so that if any step below throws, Run stays a no-op.
      myLoaded = false;
      // Only Dispose nulls both fields, so this throws on a second load without disposing. It also
      // throws on a retry after a load that failed once the domain was created.
      if (myTestDomain != null || myTestRunner != null)
        throw new InvalidOperationException("Runner should be disposed or not loaded before loading");

      // The config argument is built from the configured app config file and from the assembly
      // path with .config appended, e.g. Tests.dll gives Tests.dll.config.
      myTestDomain = new NUnitTestDomain(FileUtil.From(myAssemblyFile), FileUtil.From(myTestElement.AppConfigFile, myAssemblyFile + ".config"), myMessage, myTestMessage, myFlush, myUtil);
      // Registered right after creation so Dispose releases the domain even when a later step
      // fails.
      RegisterDisposable(myTestDomain);
      myProvider.SetUpDomain(myTestDomain.AppDomain);
      RemoteUnhandledExceptionLogger.StartLogging(myTestDomain.AppDomain, new ErrorLoggerImpl(myMessage));
      myTestRunner = myTestDomain.CreateTestRunner(myProvider.TestRunnerType);
      myProvider.LoadTest(myAssemblyFile, myTestElement.TestName, myTestRunner);

      LOG.DebugFormat("Test assembly {0} loaded", myAssemblyFile);
      myLoaded = true;
    }

    public void Run(NUnitEventListener listener, ITestOrderingStrategy strategy)
    {
      if (!myLoaded)
        return;
      using (var capturer = (StandardOutputsCapturer) myTestDomain.CreateInstance(typeof (StandardOutputsCapturer), new object[] { myMessage }))
      using (listener.SetCapturer(capturer))
      {
        var result = myProvider.Run(myTestRunner, listener, myTestElement, strategy);
        // Results accumulate across Run calls, and TestResults merges them all.
        myTestResults.Add(myProvider.CopyToLocalDomain(result));
      }
    }

    public TestResult[] TestResults
    {
      get { return myProvider.MergeResults((TestResult[]) myTestResults.ToArray(typeof (TestResult))); }
    }

    public override void Dispose()
    {
      myLoaded = false;
      base.Dispose();
      // Nulling both fields lets LoadTestDomain pass its guard again.
      myTestDomain = null;
      myTestRunner = null;
    }
  }
}
