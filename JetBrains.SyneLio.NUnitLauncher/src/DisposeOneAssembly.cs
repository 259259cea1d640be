/*
 * Wraps single-assembly steps so unexpected failures are reported the same way. TryOneAssembly.Do
 * runs the abstract Action, lets build and warning exceptions pass, and turns any other exception
 * into a failed build status, a detailed error message and a LoggedBuildException.
 * TryOneAssemblyTest binds a step to one AssemblyTest and names that assembly's full path in
 * reports; DisposeOneAssembly is the step that disposes the test, and its factory supplies the
 * shared message sink, arguments and reporter.
 */
using System;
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
  public abstract class TryOneAssembly
  {
    private readonly IBuildStatusServiceMessage myErrorReporter;
    protected readonly ITextMessage myMessage;
    protected readonly ITestRunArguments myTestRunArguments;

    protected TryOneAssembly(IBuildStatusServiceMessage errorReporter, ITextMessage message, ITestRunArguments testRunArguments)
    {
      myErrorReporter = errorReporter;
      myMessage = message;
      myTestRunArguments = testRunArguments;
    }

    /// <summary>
    /// Returns the action's result; the actions in these files all return 0.
    /// </summary>
    public int Do()
    {
      try
      {
        return Action();
      }
      catch (BuildException)
      {
        // Rethrown untouched, so a LoggedBuildException from a nested step is not reported a
        // second time.
        throw;
      }
      catch (WarningException)
      {
        throw;
      }
      catch (Exception e)
      {
        // The new status text keeps the previous text after an "NUnit error, " prefix.
        myErrorReporter.SetStatus(ServiceMessageBuildStatus.FAILURE, "NUnit error, " + myErrorReporter.OldStatusText);
        String errorMessage = string.Format("NUnit error running tests in '{0}' assembly", CurrentAssemblyPath);
        // Puts the assembly's target runtime next to the runner's runtime version (three parts,
        // e.g. "4.0.30319") and platform, so mismatches show up in the details.
        string detailedMessage =
          "Loading assembly is compiled for " + PEReader.DescribeAssemblyRuntime(CurrentAssemblyPath)
          + "\r\nNUnit runner runtime is v" + Environment.Version.ToString(3) + ", " + ParseUtil.ToString(CurrentEnvironment.Platform())
          + "\r\n" + ExceptionFormatter.FormatExceptionWithMessage(e);
        myMessage.ErrorMessage(DateTime.Now, errorMessage, detailedMessage);
        myMessage.Message(DateTime.Now, "Check correct .NET Framework version and process platform (x64, x86, MSIL) are used both in the test runner settings and involved assemblies on this machine.", Status.ERROR);
        // The error is already logged, so the thrown type signals callers not to report it again.
        throw new LoggedBuildException(errorMessage);
      }
    }

    protected abstract int Action();
    protected abstract string CurrentAssemblyPath { get; }
  }


  public abstract class TryOneAssemblyTest: TryOneAssembly
  {
    private readonly AssemblyTest myTest;

    protected TryOneAssemblyTest(ITextMessage message, IBuildStatusServiceMessage errorReporter, ITestRunArguments testRunArguments, AssemblyTest test)
      : base(errorReporter, message, testRunArguments)
    {
      myTest = test;
    }

    /// <summary>
    /// Sealed so subclasses implement only the overload that receives the AssemblyTest.
    /// </summary>
    protected sealed override int Action()
    {
      return Action(myTest);
    }

    protected abstract int Action(AssemblyTest test);

    protected override string CurrentAssemblyPath
    {
      get { return FileUtil.FullPath(myTest.AssemblyFile); }
    }
  }

  public class DisposeOneAssembly : TryOneAssemblyTest
  {
    public DisposeOneAssembly(ITextMessage message, IBuildStatusServiceMessage errorReporter, ITestRunArguments testRunArguments, AssemblyTest disposable)
      : base(message, errorReporter, testRunArguments, disposable)
    {
    }

    protected override int Action(AssemblyTest test)
    {
      // Any exception from disposal goes through Do's reporting like other steps.
      test.Dispose();

      return 0;
    }
  }

  [ComponentImplementation]
  public class DisposeOneAssemblyActionFactory: ActionFactoryBase
  {
    public DisposeOneAssemblyActionFactory(ITextMessage message, ITestRunArguments testArgs, IBuildStatusServiceMessage errorReporter)
      : base(message, testArgs, errorReporter)
    {
    }

    public DisposeOneAssembly Create(AssemblyTest test)
    {
      return new DisposeOneAssembly(myMessage, myErrorReporter, myTestArgs, test);
    }
  }
}
