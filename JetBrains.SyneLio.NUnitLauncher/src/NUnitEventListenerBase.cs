/*
 * Turns NUnit run events into build log messages. It opens and closes a block for each test and
 * for the outermost suite, reports failed and ignored tests from their results, and sends output
 * either to the running test or to general build messages. Output waits in four OutputFlush
 * buffers, split by whether a test is running and by error versus normal text, and is flushed when
 * a test or suite finishes. Extra ITestListener instances hear each test start and finish, and
 * their exceptions are only logged. The capturer set for a run is dropped when the disposer from
 * SetCapturer is disposed.
 */
using System;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.CommonLoggers.Util;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;
using NUnit.Core;
using log4net;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public abstract class NUnitEventListenerBase : EternalMarshalByRef
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly ITextMessage myMessage;
    private readonly IFlushable myFlush;
    private readonly ITestMessage myLogger;
    private readonly ITestListener[] myExtra;

    private readonly OutputFlush myTestOutput;
    private readonly OutputFlush myTestError;
    private readonly OutputFlush myNonTestOutput;
    private readonly OutputFlush myNonTestError;

    /// <summary>
    /// Name of the test whose block is open, null between tests; it decides where TestOutput routes
    /// text.
    /// </summary>
    private string myRunningTest;
    /// <summary>
    /// Only the outermost suite is tracked; nested suites are ignored while it is open.
    /// </summary>
    private string myRunningSuite;

    /// <summary>
    /// Set only for the length of a Run; TestFinished flushes it when present.
    /// </summary>
    private StandardOutputsCapturer myCapturer;

    /// <summary>
    /// Changed only through RecentTestMode scopes; subclasses read it through
    /// IsRecentTestFirstMode.
    /// </summary>
    private bool myIsRecentTestFirstMode;
    
    #region recent test first mode utility

    /// <summary>
    /// Restores the value seen on creation, so nested scopes unwind correctly: false, then a scope
    /// enabling true, then dispose returns it to false.
    /// </summary>
    class RecentTestFirstDisposable : IDisposable
    {
      private readonly NUnitEventListenerBase myHost;
      private readonly bool myPrevState;

      public RecentTestFirstDisposable(NUnitEventListenerBase host, bool enabled)
      {
        myHost = host;
        myPrevState = myHost.myIsRecentTestFirstMode;
        myHost.myIsRecentTestFirstMode = enabled;
      }

      public void Dispose()
      {
        myHost.myIsRecentTestFirstMode = myPrevState;
      }
    }

    #endregion


    [Serializable]
    class CapturerDisposer: EternalMarshalByRef, IDisposable
    {
      private readonly NUnitEventListenerBase myListener;

      public CapturerDisposer(NUnitEventListenerBase listener)
      {
        myListener = listener;
      }

      /// <summary>
      /// Clearing the capturer stops later TestFinished calls from flushing it.
      /// </summary>
      public void Dispose()
      {
        myListener.myCapturer = null;
      }
    }

    public IDisposable SetCapturer(StandardOutputsCapturer capturer)
    {
      myCapturer = capturer;
      return new CapturerDisposer(this);
    }

    protected NUnitEventListenerBase(IFlushable flush, ITestMessage logger, ITextMessage message, ITestListener[] extra)
    {
      myTestError = new OutputFlush(PrintTestError, 2048);
      myTestOutput = new OutputFlush(PrintTestOutput, 2048);
      myNonTestOutput = new OutputFlush(PrintNonTestOutput, 2048);
      myNonTestError = new OutputFlush(PrintNonTestError, 2048);
      myFlush = flush;
      myLogger = logger;
      myExtra = extra;
      myMessage = message;
    }

    public IDisposable RecentTestMode(bool enabled)
    {
      return new RecentTestFirstDisposable(this, enabled);
    }

    protected bool IsRecentTestFirstMode
    {
      get { return myIsRecentTestFirstMode; }
    }

    #region EventListener implementation

    public void RunStarted(String name, int testCount)
    {
    }

    public void RunFinished(TestResult result)
    {
      myFlush.FlushAndWait();
    }

    public void RunStarted(Test[] tests)
    {
    }

    public void RunFinished(TestResult[] results)
    {
      myFlush.FlushAndWait();
    }

    public void RunFinished(Exception exception)
    {
      // A null exception means the run ended without error, so nothing is logged or flushed.
      if (exception == null) return;
      myMessage.Message(DateTime.Now, ExceptionFormatter.FormatExceptionWithMessage(exception), Status.FAILURE);
      myFlush.FlushAndWait();
    }

    public void TestStarted(String testName)
    {
      // A new start while a test is open closes the earlier block first, so test blocks never
      // nest.
      if (myRunningTest != null)
        CloseTestBlock();
      myRunningTest = testName;
      myLogger.OpenTestBlock(DateTime.Now, myRunningTest);
      OnTestStarted(testName);
    }

    public virtual void TestFinished(TestResult result)
    {
      TestFinishedInternal(result);
    }

    private void TestFinishedInternal(TestResult result)
    {
      // Order matters: buffered output and the capturer are flushed while myRunningTest is still
      // set, so output lands in this test's block before the result and the close.
      FlushOutputs();
      if (myCapturer != null)
      {
        myCapturer.FlushAll();
      }
      OnTestFinished(myRunningTest);
      // A null result skips reporting but the block is still closed.
      if (result != null)
        ProcessResult(result);
      CloseTestBlock();
    }

    private void FlushOutputs()
    {
      myTestOutput.Flush();
      myTestError.Flush();
      myNonTestError.Flush();
      myNonTestOutput.Flush();
    }

    protected void ProcessResult(TestResult result)
    {
      // Subclasses classify the result; outcomes other than errored, failed or ignored produce no
      // message.
      switch (ProcessTestResult(result))
      {
        case TestRunResult.ExceptionErrored:
        case TestRunResult.Failed:
          String message = CreateTestProblemMessage(result);
          myLogger.TestProblemMessage(DateTime.Now, myRunningTest,
            message, message + Environment.NewLine + Safe(result.StackTrace));
          break;
        case TestRunResult.Ignored:
          myLogger.TestIgnoredMessage(DateTime.Now, myRunningTest,
            Safe(result.Message));
          break;
      }
    }

    /// <summary>
    /// Subclasses can override this to change the problem text; by default it is the result message
    /// or empty text.
    /// </summary>
    protected virtual string CreateTestProblemMessage(TestResult result)
    {
      return Safe(result.Message);
    }

    protected abstract TestRunResult ProcessTestResult(TestResult result);

    private static string Safe(string s)
    {
      return s ?? string.Empty;
    }

    private void OnTestStarted(string testName)
    {
      // Each listener's exception is caught and logged, so one failing listener does not stop the
      // others or the test.
      foreach (ITestListener listener in myExtra)
        try
        {
          listener.TestStarted(testName);
        } catch (Exception e)
        {
          LOG.Error("Failed to process OnTestStarted. " + e.Message, e);
        }
    }

    private void OnTestFinished(string name)
    {
      foreach (ITestListener listener in myExtra)
        try
        {
          listener.TestFinished(name);
        } catch (Exception e)
        {
          LOG.Error("Failed to process OnTestFinished. " + e.Message, e);
        }
    }

    public void SuiteStarted(string name)
    {
      // Only the first suite opens a block, and the name shown is the last path part, e.g.
      // "C:\tests\A.dll" shows as "A.dll".
      if (myRunningSuite != null) return;
      myRunningSuite = name;
      myLogger.OpenTestSuite(DateTime.Now, System.IO.Path.GetFileName(myRunningSuite));
    }

    public void SuiteFinished(string name, TestResult result)
    {
      // The block closes only for the same suite name, but buffered output is flushed on every
      // suite finish.
      if (name == myRunningSuite)
      {
        myLogger.CloseTestSuite(DateTime.Now, System.IO.Path.GetFileName(myRunningSuite));
        myRunningSuite = null;
      }
      FlushOutputs();
    }

    public void UnhandledException(Exception exception)
    {
      if (exception == null) return;
      // With a test running the exception becomes that test's problem; otherwise it becomes a
      // build error message.
      if (myRunningTest != null)
        myLogger.TestProblemMessage(DateTime.Now, 
          myRunningTest, exception.Message, ExceptionFormatter.FormatExceptionWithMessage(exception));
      else
        myMessage.ErrorMessage(DateTime.Now, exception.Message, ExceptionFormatter.FormatExceptionWithMessage(exception));
    }

    public void TestOutput(TestOutput testOutput)
    {
      var message = testOutput.Text;
      // Routing example: error text while no test runs goes to myNonTestError and is later written
      // with FAILURE status.
      if (myRunningTest == null)
        switch (testOutput.Type)
        {
          case TestOutputType.Error:
            myNonTestError.Append(message);
            break;
          default:
            myNonTestOutput.Append(message);
            break;
        }
      else
        switch (testOutput.Type)
        {
          case TestOutputType.Error:
            myTestError.Append(message);
            break;
          default:
            myTestOutput.Append(message);
            break;
        }
    }

    /// <summary>
    /// Uses myRunningTest at flush time, which is why flushing happens before the test block
    /// closes.
    /// </summary>
    private void PrintTestError(string output)
    {
      myLogger.TestOutputMessage(DateTime.Now, myRunningTest, true, output);
    }

    private void PrintTestOutput(string output)
    {
      myLogger.TestOutputMessage(DateTime.Now, myRunningTest, false, output);
    }

    private void PrintNonTestOutput(string output)
    {
      myMessage.Message(DateTime.Now, output, Status.NORMAL);
    }

    private void PrintNonTestError(string output)
    {
      myMessage.Message(DateTime.Now, output, Status.FAILURE);
    }

    private void CloseTestBlock()
    {
      // The null check makes repeated closes harmless, as TestStarted and TestFinishedInternal may
      // both call it.
      if (myRunningTest != null)
      {
        myLogger.CloseTestBlock(DateTime.Now, myRunningTest);
        myRunningTest = null;
      }
    }

    #endregion

  }
}
