/*
 * Runs one per-assembly step and turns unexpected failures into a reported build error. Subclasses
 * supply Action and the assembly path. Do runs Action and lets BuildException and WarningException
 * through untouched. For anything else it marks the build status, logs runtime and platform
 * details for the assembly, and throws a LoggedBuildException. TryOneAssemblyTest narrows this to
 * steps on an AssemblyTest.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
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

    protected abstract int Action();

    protected abstract string CurrentAssemblyPath { get; }

    /// <summary>
    /// Returns what Action returns; DisposeOneAssembly, InitAssemblyAction and LoadTestDomainAction
    /// all return 0.
    /// </summary>
    public int Do()
    {
      try
      {
        return Action();
      }
      catch (BuildException)
      {
        throw;
      }
      catch (WarningException)
      {
        throw;
      }
      catch (Exception e)
      {
        // Prefixes the previous status text, e.g. Tests passed becomes NUnit error, Tests passed.
        myErrorReporter.SetStatus(ServiceMessageBuildStatus.NEEDS_ADDITIONAL_LOGS, "NUnit error, " + myErrorReporter.OldStatusText);
        string statusText = string.Format("NUnit error running tests in '{0}' assembly", CurrentAssemblyPath);
        // Environment.Version.ToString(3) keeps major, minor and build, e.g. 4.0.30319.
        string details = "Loading assembly is compiled for " + PEReader.DescribeAssemblyRuntime(CurrentAssemblyPath) +
          "\r\nNUnit runner runtime is v" + Environment.Version.ToString(3) + ", " + ParseUtil.ToString(CurrentEnvironment.Platform()) + "\r\n" + ExceptionFormatter.FormatExceptionWithMessage(e);
        myMessage.ErrorMessage(DateTime.Now, statusText, details);
        myMessage.Message(DateTime.Now, "Check correct .NET Framework version and process platform (x64, x86, MSIL) are used both in the test runner settings and involved assemblies on this machine.", Status.WARNING);
        // LoggedBuildException is a BuildException, so an enclosing Do rethrows it without
        // reporting it again.
        throw new LoggedBuildException(statusText);
      }
    }
  }

  public abstract class TryOneAssemblyTest : TryOneAssembly
  {
    private readonly AssemblyTest myTest;

    protected TryOneAssemblyTest(ITextMessage message, IBuildStatusServiceMessage errorReporter, ITestRunArguments testRunArguments, AssemblyTest test)
      : base(errorReporter, message, testRunArguments)
    {
      myTest = test;
    }

    protected abstract int Action(AssemblyTest test);

    /// <summary>
    /// Sealed so subclasses implement only the overload that receives the AssemblyTest.
    /// </summary>
    protected sealed override int Action()
    {
      return Action(myTest);
    }

    protected override string CurrentAssemblyPath
    {
      get { return FileUtil.FullPath(myTest.AssemblyFile); }
    }
  }
}
