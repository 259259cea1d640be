using System;
using System.IO;
using System.Reflection;
using JetBrains.BuildServer.CommonLoggers.Impl;
using JetBrains.BuildServer.CommonLoggers.Messages;
using NUnit.Core;
using NUnit.Core.Extensibility;

namespace JetBrains.BuildServer.NUnitAddin
{
  /// <summary>
  /// The add-in's code, loaded by ListenerAddinInitializer from the assembly embedded as "-code":
  /// installs an NUnit event listener that reports the run as service messages on the standard
  /// output stream (not Console.Out, which NUnit redirects while tests run).
  /// </summary>
  public class ListenerAddin : IAddin
  {
    /// <summary>
    /// Takes the assemblies embedded beside this one; they already resolve through
    /// ListenerAddinInitializer's resolver, so nothing more is done with them.
    /// </summary>
    public ListenerAddin(Assembly[] assemblies)
    {
    }

    public bool Install(IExtensionHost host)
    {
      var listeners = host.GetExtensionPoint("EventListeners");
      if (listeners == null) return false;

      var output = new ServiceMessageOutput();
      output.UseStandardOutputStream();
      var logger = new ServiceMessageLogger(output, new AgentFlow());
      listeners.Install(new Listener(logger, logger));
      return true;
    }

    /// <summary>
    /// Reports the outermost suite, each test with its output and result, and errors outside
    /// tests.
    /// </summary>
    private class Listener : EventListener
    {
      private readonly ITestMessage myTests;
      private readonly ITextMessage myText;
      private string myRunningSuite;
      private string myRunningTest;

      public Listener(ITestMessage tests, ITextMessage text)
      {
        myTests = tests;
        myText = text;
      }

      public void RunStarted(string name, int testCount)
      {
      }

      public void RunFinished(TestResult result)
      {
      }

      public void RunFinished(Exception exception)
      {
        if (exception != null)
          myText.ErrorMessage(DateTime.Now, exception.Message, exception.ToString());
      }

      public void SuiteStarted(TestName testName)
      {
        if (myRunningSuite != null) return;
        myRunningSuite = testName.FullName;
        myTests.OpenTestSuite(DateTime.Now, Path.GetFileName(myRunningSuite));
      }

      public void SuiteFinished(TestResult result)
      {
        if (result.Test.TestName.FullName != myRunningSuite) return;
        myTests.CloseTestSuite(DateTime.Now, Path.GetFileName(myRunningSuite));
        myRunningSuite = null;
      }

      public void TestStarted(TestName testName)
      {
        myRunningTest = testName.FullName;
        myTests.OpenTestBlock(DateTime.Now, myRunningTest);
      }

      public void TestFinished(TestResult result)
      {
        var name = result.Test.TestName.FullName;
        var message = result.Message ?? "";
        if (result.IsFailure || result.IsError)
          myTests.TestProblemMessage(DateTime.Now, name, message, message + Environment.NewLine + result.StackTrace);
        else if (!result.Executed)
          myTests.TestIgnoredMessage(DateTime.Now, name, message);
        myTests.CloseTestBlock(DateTime.Now, name);
        myRunningTest = null;
      }

      public void UnhandledException(Exception exception)
      {
        if (myRunningTest != null)
          myTests.TestProblemMessage(DateTime.Now, myRunningTest, exception.Message, exception.ToString());
        else
          myText.ErrorMessage(DateTime.Now, exception.Message, exception.ToString());
      }

      public void TestOutput(TestOutput testOutput)
      {
        if (myRunningTest != null)
          myTests.TestOutputMessage(DateTime.Now, myRunningTest, testOutput.Type == TestOutputType.Error, testOutput.Text);
        else
          myText.Message(DateTime.Now, testOutput.Text, testOutput.Type == TestOutputType.Error ? Status.WARNING : Status.NORMAL);
      }
    }
  }
}
