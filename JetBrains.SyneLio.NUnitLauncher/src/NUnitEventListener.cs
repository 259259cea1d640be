/*
 * Receives NUnit events, tracks the chain of enclosing suite names, and passes events to an
 * NUnitListenerImpl, with test names merged by NUnitNameUtil. SuiteStarted pushes the current
 * suite name onto a stack and SuiteFinished pops it, so suite events must arrive properly nested.
 * A depth counter hides the outermost suite when SetSkipFirstSuite is called before the run. A
 * suite whose setup or teardown fails is also reported as a pseudo test named after the suite.
 */
using System;
using System.Collections;
using JetBrains.BuildServer.CommonLoggers.Util;
using JetBrains.Container;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.NUnitCommon;
using log4net;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [ComponentImplementation,Serializable]
  public class NUnitEventListener : EternalMarshalByRef, EventListener, INUnitEventListener
  {
    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
    private readonly NUnitListenerImpl myImpl;
    /// <summary>
    /// Merged name of the innermost open suite; null before the first suite starts and after the
    /// outermost one finishes.
    /// </summary>
    private string myCurrentSuiteName;
    /// <summary>
    /// Starts at 1, so every suite is reported. After SetSkipFirstSuite it is 0: the first
    /// SuiteStarted sees 0 and is skipped, a nested suite sees 1 and is reported, and the outer
    /// SuiteFinished decrements back to 0 and is skipped too.
    /// </summary>
    private int mySuiteDepth = 1;
    private readonly Stack myParentNames = new Stack();

    public NUnitEventListener(NUnitListenerImpl impl)
    {
      myImpl = impl;
    }

    public void SetSkipFirstSuite()
    {
      mySuiteDepth = 0;
    }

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
      // The test name is merged with the current suite name, which is null when no suite is open.
      var name = NUnitNameUtil.MergeName(myCurrentSuiteName, testName.FullName);
      LOG.DebugFormat("TestStarted. fullName={0}, name={1}, uniqueName={2}, reported={3}", testName.FullName, testName.Name, testName.UniqueName, name);
      myImpl.TestStarted(name);
    }

    public void SuiteStarted(TestName testName)
    {
      try
      {
        if (myCurrentSuiteName != null)
          myParentNames.Push(myCurrentSuiteName);
        var name = testName.FullName;
        myCurrentSuiteName = NUnitNameUtil.MergeName(myCurrentSuiteName, name);
        LOG.DebugFormat("SuiteStarted. name: {0}, result: {1}", name, myCurrentSuiteName);
        if (mySuiteDepth++ > 0)
        {
          // Reports the raw full name, not the merged name kept in myCurrentSuiteName.
          myImpl.SuiteStarted(name);
        }
      }
      catch (Exception e)
      {
        LOG.Error(e);
      }
    }

    /// <summary>
    /// Walks from the result to its test and then to the test name, and returns the fallback as
    /// soon as any link is null.
    /// </summary>
    private static string TestNameFromResult(TestResult result, string def)
    {
      if (result == null) return def;
      var test = result.Test;
      if (test == null) return def;
      var name = test.TestName;
      if (name == null) return def;
      var fullName = name.FullName;
      return fullName == null ? def : fullName;
    }

    public void SuiteFinished(TestResult result)
    {
      try
      {
        var patchedName = myCurrentSuiteName;
        // Restores the parent suite before looking up the name, so resultName falls back to the
        // parent's name when the result carries no name of its own.
        myCurrentSuiteName = myParentNames.Count > 0 ? (string)myParentNames.Pop() : null;
        var resultName = TestNameFromResult(result, myCurrentSuiteName);
        LogFinish("SuiteFinished: ", result);
        LOG.InfoFormat("SuiteFinished: name={0}, patchedName = {1}, currentSuiteName = {2}", result, patchedName, myCurrentSuiteName);

        if (result.FailureSite == FailureSite.TearDown || result.FailureSite == FailureSite.SetUp)
        {
          // this output doesn't belong to any of tests, apparently it's either teardown or setup
          // stretched out for the whole suite
          myImpl.TestStarted(resultName);
          myImpl.TestFinished(result);
        }

        if (--mySuiteDepth > 0)
        {
          myImpl.SuiteFinished(resultName, result);
        }
      }
      catch (Exception e)
      {
        LOG.Error(e);
      }
    }

    public void RunStarted(string name, int testCount)
    {
      LOG.DebugFormat("RunStarted: Name={0}, count = {1}", name, testCount);
      myImpl.RunStarted(name, testCount);
    }

    public void RunFinished(NUnit.Core.TestResult result)
    {
      myImpl.RunFinished(result);
    }

    public void RunFinished(Exception exception)
    {
      myImpl.RunFinished(exception);
    }

    public void TestFinished(NUnit.Core.TestResult result)
    {
      LogFinish("TestFinished:", result);
      myImpl.TestFinished(result);
    }

    public void UnhandledException(Exception exception)
    {
      myImpl.UnhandledException(exception);
    }

    public void TestOutput(TestOutput testOutput)
    {
      myImpl.TestOutput(testOutput);
    }

    private static void LogFinish(string testfinished, NUnit.Core.TestResult result)
    {
      if (LOG.IsDebugEnabled)
      {
        // The RunState slot is filled with an empty string.
        LOG.DebugFormat("{8} ResultState:{0}, executed:{7}, RunState:{1}, FailureSite:{2}, message:{3}, stacktrace:{4}, name:{5}, description:{6}",
                        result.ResultState, String.Empty, result.FailureSite,
                        result.Message, result.StackTrace, result.Name, result.Description, result.Executed, testfinished);
      }
    }
  }
}
