/*
 * Receives NUnit run, suite and test events and passes them to a NUnitListenerImpl, rewriting
 * names and filtering suite events on the way. Suite names form a stack. SuiteStarted pushes the
 * enclosing merged name and makes the merged name of the new suite current, and SuiteFinished pops
 * the enclosing name back. mySuiteDepth decides which suite start and finish events are passed on,
 * so SetSkipFirstSuite, called before the run, hides the outermost suite. A suite that failed in
 * SetUp or TearDown is also reported as a test start and finish pair so the failure is recorded.
 * Exceptions in suite handling are logged and swallowed.
 */
using System;
using System.Collections;
using JetBrains.BuildServer.CommonLoggers.Util;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;
using log4net;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation]
  [Serializable]
  public class NUnitEventListener : EternalMarshalByRef, EventListener,
                                    JetBrains.SyneLio.NUnitCommon.INUnitEventListener
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly NUnitListenerImpl myImpl;
    private string myCurrentSuiteName;
    /// <summary>
    /// Starts at 1, so every suite is passed on. With 0 the sequence is: the outer start sees 0 and
    /// is skipped (depth 1); the inner start sees 1 and is passed on (depth 2); the inner finish
    /// drops depth to 1 and is passed on; the outer finish drops it to 0 and is skipped.
    /// </summary>
    private int mySuiteDepth = 1;
    /// <summary>
    /// Merged names of the enclosing suites. It is empty while the current suite is the top level.
    /// </summary>
    private readonly Stack myParentNames = new Stack();

    public NUnitEventListener(NUnitListenerImpl impl) => myImpl = impl;

    public void SetSkipFirstSuite() => mySuiteDepth = 0;

    public IDisposable SetCapturer(StandardOutputsCapturer capturer)
    {
      return myImpl.SetCapturer(capturer);
    }

    public IDisposable RecentTestMode(bool enabled)
    {
      return myImpl.RecentTestMode(enabled);
    }

    public void TestStarted(TestName testName)
    {
      // The test's full name is merged with the current suite's merged name before it is reported.
      string file = NUnitNameUtil.MergeName(myCurrentSuiteName, testName.FullName);
      NUnitEventListener.LOG.DebugFormat("TestStarted. fullName={0}, name={1}, uniqueName={2}, reported={3}",
                                         new object[4]
                                         {
                                           (object) testName.FullName, (object) testName.Name,
                                           (object) testName.UniqueName, (object) file
                                         });
      myImpl.TestStarted(file);
    }

    public void SuiteStarted(TestName testName)
    {
      try
      {
        // A null current name, at top level, is not pushed, so the stack holds only real names.
        if (myCurrentSuiteName != null)
          myParentNames.Push(myCurrentSuiteName);
        string fullName = testName.FullName;
        myCurrentSuiteName = NUnitNameUtil.MergeName(myCurrentSuiteName, fullName);
        NUnitEventListener.LOG.DebugFormat("SuiteStarted. name: {0}, result: {1}",
                                           (object) fullName,
                                           (object) myCurrentSuiteName);
        int num;
        // Post-increment: num holds the depth from before this suite, and only a positive value
        // passes the event on.
        mySuiteDepth = (num = mySuiteDepth) + 1;
        if (num <= 0)
          return;
        myImpl.SuiteStarted(fullName);
      }
      catch (Exception ex)
      {
        NUnitEventListener.LOG.Error((object) ex);
      }
    }

    /// <summary>
    /// Returns def when the result, its Test, its TestName or the FullName is null.
    /// </summary>
    private static string TestNameFromResult(TestResult result, string def)
    {
      if (result == null)
        return def;
      ITest test = result.Test;
      if (test == null)
        return def;
      TestName testName = test.TestName;
      if (testName == null)
        return def;
      string fullName = testName.FullName;
      if (fullName == null)
        return def;
      return fullName;
    }

    public void SuiteFinished(TestResult result)
    {
      try
      {
        string expected = myCurrentSuiteName;
        // The parent name is restored first, so the fallback name used below is the parent's and
        // not the finishing suite's.
        myCurrentSuiteName = myParentNames.Count > 0 ? (string) myParentNames.Pop() : null;
        string testName = NUnitEventListener.TestNameFromResult(result, myCurrentSuiteName);
        NUnitEventListener.LogFinish("SuiteFinished: ", result);
        NUnitEventListener.LOG.InfoFormat("SuiteFinished: name={0}, patchedName = {1}, currentSuiteName = {2}",
                                          (object) result, (object) expected,
                                          (object) myCurrentSuiteName);
        // This check does not depend on depth, so even a hidden outermost suite reports a SetUp or
        // TearDown failure as a test.
        if (result.FailureSite == FailureSite.SetUp ||
            result.FailureSite == FailureSite.TearDown)
        {
          myImpl.TestStarted(testName);
          myImpl.TestFinished(result);
        }
        // Pre-decrement: this mirrors the check in SuiteStarted, so a finish is passed on exactly
        // when its matching start was.
        if ((mySuiteDepth = mySuiteDepth - 1) <= 0)
          return;
        myImpl.SuiteFinished(testName, result);
      }
      catch (Exception ex)
      {
        NUnitEventListener.LOG.Error((object) ex);
      }
    }

    public void RunStarted(string name, int testCount)
    {
      NUnitEventListener.LOG.DebugFormat("RunStarted: Name={0}, count = {1}",
                                         (object) name, (object) testCount);
      myImpl.RunStarted(name, testCount);
    }

    public void RunFinished(TestResult result) => myImpl.RunFinished(result);

    public void RunFinished(Exception exception) => myImpl.RunFinished(exception);

    public void TestFinished(TestResult result)
    {
      NUnitEventListener.LogFinish("TestFinished:", result);
      myImpl.TestFinished(result);
    }

    public void UnhandledException(Exception exception)
    {
      myImpl.UnhandledException(exception);
    }

    public void TestOutput(TestOutput testOutput) => myImpl.TestOutput(testOutput);

    private static void LogFinish(string testfinished, TestResult result)
    {
      // The nine-element argument array is built only when debug logging is on.
      if (!NUnitEventListener.LOG.IsDebugEnabled)
        return;
      NUnitEventListener.LOG.DebugFormat("{8} ResultState:{0}, executed:{7}, RunState:{1}, FailureSite:{2}, message:{3}, stacktrace:{4}, name:{5}, description:{6}",
                                         new object[9]
                                         {
                                           (object) result.ResultState, (object) string.Empty,
                                           (object) result.FailureSite, (object) result.Message,
                                           (object) result.StackTrace, (object) result.Name,
                                           (object) result.Description, (object) result.Executed,
                                           (object) testfinished
                                         });
    }
  }
}
