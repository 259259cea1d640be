/*
 * Runs MSTest tests in-process; the launcher is both the ITestRunner and its only pluggable
 * runner. Run registers the test run arguments in the container, then hands the MSTest parameters
 * to a new MSTestTestRunner that reports through the test logger. It returns 0 on success, 1 when
 * the runner throws and -1 when no run arguments were given.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using log4net;
using JetBrains.SyneLio.Utils;
using JetBrains.Annotations;

namespace JetBrains.SyneLio.MSTestSupport
{
  public class MSTestLauncher : ITestRunner, IPlugableTestRunner
  {
    private readonly ITestMessage myTestLogger;
    private readonly ITextMessage myTextLogger;
    private readonly IContainer myContainer;
    private readonly ITestRunArguments myArguments;
    private readonly MSTestRunParameters myMSTestArguments;

    private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

    public MSTestLauncher([NotNull] IContainer container, [NotNull] ITestRunArguments args, [NotNull] MSTestRunParameters mstestArgs, [NotNull] ITestMessage testLogger, [NotNull] ITextMessage textLogger)
    {
      myContainer = container;
      myArguments = args;
      myMSTestArguments = mstestArgs;
      myTestLogger = testLogger;
      myTextLogger = textLogger;
    }

    public int Run()
    {
      // Without run arguments nothing is registered or run. The error goes to both the log and
      // standard error.
      if (myArguments == null)
      {
        LOG.Error("Failed to start MSTest tests without parameters.");
        Console.Error.WriteLine("Failed to start MSTest tests without parameters.");
        if (LOG.IsDebugEnabled)
        {
          LOG.Debug(TestRunArgumentsHelper.ToString(myArguments));
        }
        return -1;
      }

      myTextLogger.Message(DateTime.Now, "Start SyneLio MSTest Test Runner", Status.NORMAL);
      // Sits outside the try, so an exception from registration propagates instead of becoming
      // exit code 1.
      myContainer.RegisterComponent(myArguments);

      try
      {
        MSTestTestRunner runner = new MSTestTestRunner(myTestLogger);
        runner.RunTests(myMSTestArguments);
        return 0;
      }
      catch (Exception error)
      {
        // Any exception from the run is logged, sent as a text error message and written to
        // standard error, then turned into exit code 1.
        LOG.Error("Exception while running the MSTest test", error);
        myTextLogger.ErrorMessage(DateTime.Now, "MSTest test runner failed with internal error", ExceptionFormatter.FormatExceptionWithMessage(error));
        Console.Error.WriteLine(ExceptionFormatter.FormatExceptionWithMessage(error));
        return 1;
      }
    }

    #region Implementation of ITestRunner

    /// <summary>
    /// Lists this launcher as the single pluggable runner and no process runners, the reverse of
    /// MSTestExeRunner.
    /// </summary>
    public IPlugableTestRunner[] PlugableRunner
    {
      get { return new IPlugableTestRunner[] {this}; }
    }

    public IProcessTestRunner[] ProcessRunner
    {
      get { return new IProcessTestRunner[0]; }
    }

    #endregion
  }
}
