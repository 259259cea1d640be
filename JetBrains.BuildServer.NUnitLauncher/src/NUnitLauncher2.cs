/*
 * Runs the launcher application. Run wraps Run2, which picks the arguments from the first
 * container-provided parser that accepts the command line. Run2 may hand control to RunInRuntime
 * and end there. Otherwise it creates a test runner, collects its plugable runs, and executes them
 * one after another. The combined exit code is optionally written to a file and can be forced to
 * zero by the arguments.
 */
using System;
using System.Collections;
using System.IO;
using System.Reflection;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.NAntLoggers.CommandLine;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using log4net;
using IPriority = JetBrains.SyneLio.NUnitCommon.IPriority;

namespace JetBrains.BuildServer.NAntLoggers
{
	[ComponentImplementation]
	[EnsureLoaded(typeof(LoggerModeChanger))]
	public class NUnitLauncher2: IApplication
	{
		private static readonly ILog LOG = LogManager.GetLogger(typeof(NUnitLauncher2));

		private readonly ITextMessage myTextLogger;
	    private readonly IBuildRunnerErrorMessage myRunnerMessage;
	    private readonly IContainer myContainer;
        readonly PlugableRunFactory myRunFactory;
	    private readonly RunnerFactory myRunnerFactory;

		public NUnitLauncher2(ITextMessage textLogger, IContainer container, PlugableRunFactory runFactory, RunnerFactory runnerFactory, IBuildRunnerErrorMessage runnerMessage)
		{
			myTextLogger = textLogger;
			this.myRunnerMessage = runnerMessage;
			myRunnerFactory = runnerFactory;
		    myRunFactory = runFactory;
		    myContainer = container;
		}

	    public static int Main(string[] args)
	    {
	        return ComponentsExecutable.Main(args, typeof (NUnitLauncher2).Assembly, typeof (LoggerModeChanger).Assembly);
	    }

        /// <summary>
        /// A CommandLineParseException is reported as a build runner error; any other exception is
        /// logged with its stack trace. Both cases return -1.
        /// </summary>
        public int Run(string[] args)
		{
			LOG.InfoFormat("Starting NUnitLauncher2 under {0} {1}", CurrentEnvironment.Version(), CurrentEnvironment.Platform());
			try
			{
				return Run2(args);
			}
			catch(CommandLineParseException cEx)
			{
				LOG.Info(cEx.Message, cEx);
				myRunnerMessage.RunnerErrorMessage(DateTime.Now, cEx.Message, "");
                return -1;
			}
			catch (Exception e)
			{
                LOG.Error(e.Message, e);
				myTextLogger.ErrorMessage(DateTime.Now, e.Message, e.StackTrace);
			}
		    return -1;
		}

		private int Run2(string[] args)
		{
			LOG.DebugFormat("Start args: {0}", String.Join("|", args));
			LOG.InfoFormat("Current environment: {0} {1}", CurrentEnvironment.Platform(), CurrentEnvironment.Version());
			ITestRunArguments arguments = Parse(args);
			// A null result covers both cases: no parser matched, or a parser failed fatally.
			if (arguments == null)
			{
				LOG.Error("Failed to parse arguments");
				return -1;
			}
			LOG.DebugFormat("TestRunArguments: {0}", TestRunArgumentsHelper.ToString(arguments));
			{
				int exitCode;
				// A false result ends Run2 with the exit code that DoRunInRuntime produced. Only a
				// true result goes on to run tests in this process.
				if (!RunInRuntime.DoRunInRuntime(arguments.PlatformVersion, arguments.PlatformType, typeof (NUnitLauncher2).Assembly, args, out exitCode))
					return exitCode;
			}

			LOG.DebugFormat("TestRunArguments: {0}", TestRunArgumentsHelper.ToString(arguments));
			LOG.Info("Start tests in current instance");
			ITestRunner runner = myRunnerFactory.CreateTestRunner(arguments);
			
			IPlugableTestRunner[] plugRuns = FetchTasks(runner);
			if (plugRuns.Length == 0)
			{
				Console.Out.WriteLine("Failed to start tests run. No runner implementations found.");
				LOG.Error("Failed to start tests run. No runner implementations found.");
				return -1;
			}

			LOG.Info("Start tests in current from " + runner.GetType());
			return ExecuteTasks(arguments, plugRuns);
		}
		
		/// <summary>
		/// Plugable runs are preferred. Process runners are converted through PlugableRunFactory
		/// only when the runner offers no plugable runs.
		/// </summary>
		private IPlugableTestRunner[] FetchTasks(ITestRunner runner) 
		{
			IProcessTestRunner[] processRuns = runner.ProcessRunner;
			IPlugableTestRunner[] plugRuns = runner.PlugableRunner;
			
			if (plugRuns.Length == 0 && processRuns.Length > 0) 
				plugRuns = myRunFactory.Run(processRuns);
			
			return plugRuns;
		}

		private int ExecuteTasks(ITestRunArguments arguments, IPlugableTestRunner[] plugRuns)
		{
		    // The old exit-code file is deleted first, so a value left from an earlier run is not
		    // read if this run fails before writing.
		    DeleteResultToFile(arguments);
		    int exitCode = 0;
			
			foreach (IPlugableTestRunner run in plugRuns) 
			{
				int nunitRunExitCode = run.Run();
				
				// A later non-zero code replaces a positive one, but a negative code sticks. Codes
				// 1, -2, 3 give -2; codes 2, 3 give 3.
				if (exitCode >= 0 && nunitRunExitCode != 0)
					exitCode = nunitRunExitCode;
			}
			// The file gets the real exit code, because it is written before ReturnZeroExitCode
			// may replace that code with zero.
			WriteResultToFile(arguments, exitCode.ToString());
			
            if (arguments.ReturnZeroExitCode && exitCode != 0)
            {
                myTextLogger.Message(DateTime.Now, "NUnit Launcher exited with code: " + exitCode, Status.WARNING);
                myTextLogger.Message(DateTime.Now, "Exit code 0 will be returned." + exitCode, Status.WARNING);
                exitCode = 0;
            }			
			
			return exitCode;
		}

		private static void DeleteResultToFile(ITestRunArguments arguments)
		{
			// A null file name means no exit-code file was requested.
			string filename = arguments.ReturnExitCodeToFile;
			if (filename != null)
			    FileUtil.SafeDeleteFile(filename);
		}
		
		private static void WriteResultToFile(ITestRunArguments arguments, string exitCode)
		{
			if (arguments.ReturnExitCodeToFile != null)
				using (StreamWriter sw = File.CreateText(arguments.ReturnExitCodeToFile))
					sw.Write(exitCode);
		}

		[CanBeNull]
		private ITestRunArguments Parse(string[] args)
		{
			// Every registered ICommandLineParser component takes part.
			ArrayList parsers = new ArrayList(myContainer.GetComponents(typeof (JetBrains.BuildServer.NAntLoggers.CommandLine.ICommandLineParser)));
			// The order in which parsers are tried comes from PriorityComparer, with its direction
			// set by the -1 argument.
			parsers.Sort(new PriorityComparer(-1));
		    LOG.DebugFormat("Arguments to parse: {0}", String.Join("|", args));
			
			foreach (JetBrains.BuildServer.NAntLoggers.CommandLine.ICommandLineParser parser in parsers)
			{
				LOG.DebugFormat("Parse with {0}", parser.GetType().FullName);
				try
				{
					ITestRunArguments testRunArguments = parser.Parse(args);
					// The first non-null result wins. A null result lets the next parser try.
					if (testRunArguments != null) return testRunArguments;
				}
				catch (FatalCommandLineParseException fatalEx)
				{
					myTextLogger.Message(DateTime.Now, fatalEx.Message, Status.WARNING);
					LOG.Debug("Failed to parse with " + parser.GetType().FullName, fatalEx);
					return null;
				}
				catch (CommandLineParseException cEx)
				{
					myTextLogger.Message(DateTime.Now, cEx.Message, Status.WARNING);
					LOG.Debug("Failed to parse with " + parser.GetType().FullName, cEx);
					break;
				}
			}
			
			// Reached when every parser returned null or one threw CommandLineParseException.
			LOG.Error("Compatible parser was not found");
			Usage(parsers);
			return null;
		}
		private static void Usage(ArrayList parsers)
		{
			// The executable name shown in usage comes from the local path of the launcher
			// assembly's CodeBase URI.
			String exe = Path.GetFileName(new Uri(typeof(NUnitLauncher2).Assembly.CodeBase).LocalPath);
			foreach (JetBrains.BuildServer.NAntLoggers.CommandLine.ICommandLineParser parser in parsers)
			{
				Console.Out.WriteLine(parser.Usage(exe));
				Console.Out.WriteLine();
			}
		}
	}
}
