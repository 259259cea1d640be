/*
 * Turns NUnit run events into build log messages, tracking one test block and one outermost suite
 * at a time. Output text is buffered per stream and routed to the running test, or to the general
 * log when no test is open. Buffers are flushed when a test or suite finishes, and a
 * StandardOutputsCapturer set through SetCapturer is flushed with them. Extra listeners get start
 * and finish notices, and subclasses decide how a TestResult is classified.
 */
using System;
using System.IO;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.CommonLoggers.Util;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;
using log4net;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{ 
  [Serializable]
  public abstract class NUnitEventListenerBase : EternalMarshalByRef
  {
    private readonly ITextMessage myMessage;
    private readonly IFlushable myFlush;

    private readonly ITestMessage myLogger;
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly ITestListener[] myExtra;

    /// <summary>
    /// Name of the open test block, or null; it decides where output and unhandled exceptions go.
    /// </summary>
    private string myRunningTest;
    /// <summary>
    /// Only the outermost suite is tracked. While one is open, nested SuiteStarted calls are
    /// ignored, and only a SuiteFinished with the same name closes it.
    /// </summary>
    private string myRunningSuite;

    private readonly OutputFlush myTestOutput;
    private readonly OutputFlush myTestError;

    private readonly OutputFlush myNonTestOutput;
    private readonly OutputFlush myNonTestError;
    private StandardOutputsCapturer myCapturer;
    private bool myIsRecentTestFirstMode;

    [Serializable]
    private class CapturerDisposer : EternalMarshalByRef, IDisposable
    {
      private readonly NUnitEventListenerBase myListener;

      public CapturerDisposer(NUnitEventListenerBase listener)
      {
        myListener = listener;
      }

      public void Dispose()
      {
        myListener.myCapturer = null;
      }
    }

    public IDisposable SetCapturer(StandardOutputsCapturer capturer)
    {
      // Replaces any previous capturer. Disposing the returned object clears the field even if
      // another capturer was set meanwhile.
      myCapturer = capturer;
      return new CapturerDisposer(this);
    }

    protected NUnitEventListenerBase(IFlushable flush, ITestMessage logger, ITextMessage message, ITestListener[] extra)
    {
      // Each buffer hands its text to the matching Print method when flushed.
      myTestError = new OutputFlush(PrintTestError, 2048);
      myTestOutput = new OutputFlush(PrintTestOutput, 2048);
      myNonTestOutput = new OutputFlush(PrintNonTestOutput, 2048);
      myNonTestError = new OutputFlush(PrintNonTestError, 2048);

      myFlush = flush;
      myLogger = logger;
      myExtra = extra;
      myMessage = message;
    }

    /// <summary>
    /// Sets the flag for a scope; disposing the returned object restores the value it had before,
    /// so nested scopes unwind correctly. For example: start false, enable true, nest false;
    /// disposing the inner scope gives true, disposing the outer gives false.
    /// </summary>
    public IDisposable RecentTestMode(bool enabled)
    {
      return new RecentTestFirstDisposable(this, enabled);
    }

    protected bool IsRecentTestFirstMode
    {
      get { return myIsRecentTestFirstMode; }
    }

    private class RecentTestFirstDisposable : IDisposable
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

    public void RunStarted(string name, int testCount)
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
      // A null exception is ignored; otherwise the error is logged and output flushed.
      if (exception == null)
        return;
      myMessage.Message(DateTime.Now, ExceptionFormatter.FormatExceptionWithMessage(exception), Status.ERROR);
      myFlush.FlushAndWait();
    }

    public void TestStarted(string testName)
    {
      // A test that never got TestFinished is closed here, so test blocks never nest.
      if (myRunningTest != null)
      {
        CloseTestBlock();
      }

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
      // Buffers flush before CloseTestBlock because the test print methods use myRunningTest,
      // which CloseTestBlock sets to null.
      FlushOutputs();

      if (myCapturer != null)
        myCapturer.FlushAll();

      OnTestFinished(myRunningTest);
      // A null result still closes the block, just without a problem or ignore message.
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
      // Only Failed and Ignored produce messages; any other outcome just closes the block.
      switch (ProcessTestResult(result))
      {
        case TestRunResult.Failed:
          string message = CreateTestProblemMessage(result);
          // Details are the message, a newline and the stack trace, with null parts becoming empty
          // strings.
          myLogger.TestProblemMessage(DateTime.Now, myRunningTest, message, message + Environment.NewLine + Safe(result.StackTrace));
          break;
        case TestRunResult.Ignored:
          myLogger.TestIgnoredMessage(DateTime.Now, myRunningTest, Safe(result.Message));
          break;
      }
    }

    /// <summary>
    /// Override point for the failure summary; the default is the result message or an empty
    /// string.
    /// </summary>
    protected virtual string CreateTestProblemMessage(TestResult result)
    {
      return Safe(result.Message);
    }

    private static string Safe(string s)
    {
      return s ?? string.Empty;
    }

    private void OnTestStarted(string testName)
    {
      foreach (ITestListener listener in myExtra)
      {
        try
        {
          listener.TestStarted(testName);
        }
        catch (Exception ex)
        {
          LOG.Error("Failed to process OnTestStarted. " + ex.Message, ex);
        }
      }
    }

    private void OnTestFinished(string name)
    {
      foreach (ITestListener listener in myExtra)
      {
        try
        {
          listener.TestFinished(name);
        }
        catch (Exception ex)
        {
          LOG.Error("Failed to process OnTestFinished. " + ex.Message, ex);
        }
      }
    }

    protected abstract TestRunResult ProcessTestResult(TestResult result);

    public void SuiteStarted(string name)
    {
      if (myRunningSuite != null)
        return;
      myRunningSuite = name;
      // Path.GetFileName keeps the last path part, e.g. C:\build\Tests.dll gives Tests.dll.
      myLogger.OpenTestSuite(DateTime.Now, Path.GetFileName(myRunningSuite));
    }

    public void SuiteFinished(string name, TestResult result)
    {
      if (name == myRunningSuite)
      {
        myLogger.CloseTestSuite(DateTime.Now, Path.GetFileName(myRunningSuite));
        myRunningSuite = null;
      }
      // Runs on every SuiteFinished, nested suites included.
      FlushOutputs();
    }

    public void UnhandledException(Exception exception)
    {
      if (exception == null)
        return;

      // An exception during a test is reported as that test's problem; otherwise it is reported as
      // a general build error.
      if (myRunningTest != null)
        myLogger.TestProblemMessage(DateTime.Now, myRunningTest, exception.Message, ExceptionFormatter.FormatExceptionWithMessage(exception));
      else
        myMessage.ErrorMessage(DateTime.Now, exception.Message, ExceptionFormatter.FormatExceptionWithMessage(exception));
    }

    public void TestOutput(TestOutput testOutput)
    {
      string text = testOutput.Text;
      // Routing is decided when text arrives, and with no open test it goes to the non-test
      // buffers. Any type other than Error counts as standard output.
      if (myRunningTest == null)
      {
        switch (testOutput.Type)
        {
          case TestOutputType.Error:
            myNonTestError.Append(text);
            break;
          default:
            myNonTestOutput.Append(text);
            break;
        }
      }
      else
      {
        switch (testOutput.Type)
        {
          case TestOutputType.Error:
            myTestError.Append(text);
            break;
          default:
            myTestOutput.Append(text);
            break;
        }
      }
    }

    private void PrintTestError(string output)
    {
      // myRunningTest is read at flush time, not when the text arrived.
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
      myMessage.Message(DateTime.Now, output, Status.ERROR);
    }

    private void CloseTestBlock()
    {
      // No-op when no test is open, so it can be called repeatedly.
      if (myRunningTest != null)
      {
        myLogger.CloseTestBlock(DateTime.Now, myRunningTest);
        myRunningTest = null;
      }
    }
  }
}
