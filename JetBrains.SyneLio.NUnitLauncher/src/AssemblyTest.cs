/*
 * Manages one test assembly from creation to disposal. AssemblyTestFactory only constructs an
 * AssemblyTest. LoadTestDomain then creates a separate test domain, lets the runner provider set
 * it up and loads the tests. Run executes the tests with standard output capture and stores each
 * result copied back locally, and TestResults merges everything collected. DisposableHandler
 * records disposables and releases them in reverse order; AssemblyTest uses it for its test
 * domain, and Dispose clears the domain and runner so the assembly can be loaded again.
 */
using System;
using System.Collections;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.CommonLoggers.Util;
using JetBrains.Annotations;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.Utils;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  using log4net;

  public class DisposableHandler : IDisposable
  {
    /// <summary>
    /// Registered disposables in registration order; Dispose walks a reversed copy.
    /// </summary>
    private readonly ArrayList myDisposables = new ArrayList();

    /// <summary>
    /// Objects that do not implement IDisposable, including null, are ignored, so callers can pass
    /// any object.
    /// </summary>
    protected void RegisterDisposable([CanBeNull] object o)
    {
      IDisposable disposable = o as IDisposable;

      if (disposable != null)
      {
        myDisposables.Add(disposable);
      }
    }

    public virtual void Dispose()
    {
      // Disposing a reversed copy releases the last registered object first; if one Dispose
      // throws, the rest are skipped and the list is not cleared.
      ArrayList disposablesReverse = new ArrayList(myDisposables);
      disposablesReverse.Reverse();
      foreach (IDisposable disposable in disposablesReverse)
        disposable.Dispose();
      myDisposables.Clear();
    }

  }

  public class AssemblyTest: DisposableHandler
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly INUnitRunnerProvider myProvider;
    private readonly NUnitTestArguments myTestElement;
    private readonly String myAssemblyFile;
    private readonly ITextMessage myMessage;
    /// <summary>
    /// Null until LoadTestDomain and reset to null by Dispose; a non-null value here or in
    /// myTestRunner makes another load throw.
    /// </summary>
    private NUnitTestDomain myTestDomain;
    private TestRunner myTestRunner;
    private readonly ITestMessage myTestMessage;
    private readonly IFlushable myFlush;
    private readonly IAgentUtil myUtil;
    /// <summary>
    /// Becomes true only as the last step of a successful load, so Run does nothing after a partial
    /// or failed load.
    /// </summary>
    private bool myLoaded = false;
    /// <summary>
    /// Results from every Run call, each already copied into the local domain.
    /// </summary>
    private readonly ArrayList myTestResults = new ArrayList();

    public AssemblyTest(INUnitRunnerProvider provider, String assemblyFile, NUnitTestArguments testElement, ITextMessage message, ITestMessage testMessage, IFlushable flush, IAgentUtil util)
    {
      myAssemblyFile = assemblyFile;
      myTestMessage = testMessage;
      myFlush = flush;
      // The wrapped message is the one handed into the test domain, its capturer and the error
      // logger.
      myMessage = new SerializableTextMessage(message);
      myProvider = provider;
      myTestElement = testElement;
      myUtil = util;
    }

    public NUnitTestArguments TestElement
    {
      get
      {
        return myTestElement;
      }
    }

    public String AssemblyFile
    {
      get
      {
        return myAssemblyFile;
      }
    }

    public void LoadTestDomain()
    {
      // Cleared first so that if any loading step throws, Run stays disabled.
      myLoaded = false;
      if (myTestDomain != null || myTestRunner != null)
      {
        throw new InvalidOperationException("Runner should be disposed or not loaded before loading");
      }
      // The config path comes from the test arguments, with the assembly path plus ".config" as
      // the fallback given to FileUtil.From, e.g. "Tests.dll" gives "Tests.dll.config".
      myTestDomain = new NUnitTestDomain(FileUtil.From(myAssemblyFile), FileUtil.From(myTestElement.AppConfigFile, myAssemblyFile + ".config"), myMessage, myTestMessage, myFlush, myUtil);
      // Registered so that Dispose releases the domain.
      RegisterDisposable(myTestDomain);
      myProvider.SetUpDomain(myTestDomain.AppDomain);
      // Logging of unhandled exceptions in the test domain starts before the runner is created, so
      // errors while loading tests reach the build log through ErrorLoggerImpl.
      RemoteUnhandledExceptionLogger.StartLogging(this.myTestDomain.AppDomain, new ErrorLoggerImpl(myMessage));
      myTestRunner = myTestDomain.CreateTestRunner(myProvider.TestRunnerType);
      myProvider.LoadTest(myAssemblyFile, myTestElement.TestName, myTestRunner);
      LOG.DebugFormat("Test assembly {0} loaded", myAssemblyFile);
      myLoaded = true;
    }

    public void Run(NUnitEventListener listener, ITestOrderingStrategy strategy)
    {
      if (!myLoaded) return;
      // The capturer is created inside the test domain; the inner using clears the listener's
      // reference before the capturer itself is disposed.
      using (StandardOutputsCapturer capturer = (StandardOutputsCapturer) myTestDomain.CreateInstance(typeof (StandardOutputsCapturer), myMessage))
      using (listener.SetCapturer(capturer))
      {
        TestResult result = myProvider.Run(myTestRunner, listener, myTestElement, strategy);
        myTestResults.Add(myProvider.CopyToLocalDomain(result));
      }
    }

    public TestResult[] TestResults
    {
      get 
      {
        // Merges all collected results again on each read.
        return myProvider.MergeResults((TestResult[]) myTestResults.ToArray(typeof (TestResult)));
      }
    }

    public override void Dispose()
    {
      // Cleared before disposal so Run is disabled even if a registered Dispose throws.
      myLoaded = false;
      base.Dispose();
      myTestDomain = null;
      myTestRunner = null;
    }
  }

  [ComponentImplementation]
  public class AssemblyTestFactory
  {
    private readonly ITextMessage myMessage;
    private readonly IFlushable myFlush;
    private readonly INUnitRunnerProvider myProvider;
    private readonly ITestMessage myTestMessage;
    private readonly IAgentUtil myUtil;

    public AssemblyTestFactory(ITextMessage message, IFlushable flush, INUnitRunnerProvider provider, ITestMessage testMessage, IAgentUtil util)
    {
      myMessage = message;
      myFlush = flush;
      myTestMessage = testMessage;
      myProvider = provider;
      myUtil = util;
    }

    /// <summary>
    /// Only constructs the test; its domain is loaded later through LoadTestDomain.
    /// </summary>
    public AssemblyTest CreateLoaded(NUnitTestArguments args, String assemblyFile)
    {
      return new AssemblyTest(myProvider, assemblyFile, args, myMessage, myTestMessage, myFlush, myUtil);
    }
  }
}
