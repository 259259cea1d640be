using System;
using System.IO;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;
using log4net;

namespace JetBrains.SyneLio.TestRunnerCommon
{
    /// <summary>
    /// Helper class to runn tests
    /// </summary>
    [ComponentImplementation]
    public class TestRunnerHelper
    {
        private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

        private static readonly string RUNNER_NAME =
            Path.Combine(AssemblyHelper.GetAssemblyDirectory(typeof (TestRunnerHelper).Assembly),
                         "JetBrains.BuildServer.NUnitLauncher.exe");

        public TestRunnerHelper(IProcessRun runner, IBuildRunnerErrorMessage errorMessage, ITextMessage message)
        {
            myRunner = runner;
            myErrorMessage = errorMessage;
            myMessage = message;
        }

        /// <summary>
        /// Run test passing arguments via separate file
        /// </summary>
        public int RunTests(ITestRunArguments arguments)
        {
            // Working on a clone keeps the ReturnExitCodeToFile change below out of the caller's
            // object.
            var args = arguments.Clone();
            
            if (LOG.IsDebugEnabled)
                LOG.DebugFormat("Test Args to run with: {0}",
                                TestRunArgumentsHelper.ToString(args));
            
            var file = Path.GetTempFileName();
            var exitCodeFile = args.ReturnExitCodeToFile;
            bool rmExitCodeFile = false;
            if (exitCodeFile == null) {
                exitCodeFile = Path.GetTempFileName();
                args.ReturnExitCodeToFile = exitCodeFile;
                // Only a path chosen here is deleted afterwards; a caller-supplied exit-code file
                // is kept.
                rmExitCodeFile = true;
            }

            // Path.GetTempFileName creates an empty file, and a caller's file may be left over
            // from an earlier run. Deleting it first means its existence after the run shows the
            // child wrote it.
            FileUtil.SafeDeleteFile(exitCodeFile);

            try
            {
                var commandLineArgs = XmlTestArguments.CommandLineArgs(args, file);
                myRunner.RunWithCommandLine(args.PlatformVersion, args.PlatformType, RUNNER_NAME, commandLineArgs);
                // Checked as soon as RunWithCommandLine returns.
                if (!File.Exists(exitCodeFile))
                {
                   myErrorMessage.RunnerErrorMessage(DateTime.Now, "NUnit tests runner process has crashed. Check for stack overflow, out ouf memory errors or native errors.", "");
                   myMessage.ErrorMessage(DateTime.Now, "NUnit tests runner process has crashed. Check for stack overflow, out ouf memory errors or native errors.", "");
                   LOG.Warn("Tests running process has not finished. Error code will be returned");
                   return Nonzero;
                }
                try
                {
                    string exitCode;
                    using (TextReader reader = File.OpenText(exitCodeFile))
                    {
                        exitCode = reader.ReadToEnd();
                    }
                    // Whitespace is trimmed, so a file holding "3" plus a line break yields 3;
                    // empty or non-numeric text falls into the catch.
                    return Int32.Parse(exitCode.Trim());
                }
                catch (Exception e)
                {
                    myMessage.ErrorMessage(DateTime.Now, "NUnit tests runner process has crashed. Check for stack overflow, out ouf memory errors or native errors.", "");
                    myErrorMessage.RunnerErrorMessage(DateTime.Now, "NUnit tests runner process has crashed. Check for stack overflow, out ouf memory errors or native errors.", "");
                    LOG.Warn("Failed to read process exit code from file. Error code will be returned.", e);
                    return Nonzero;
                }
            }
            finally
            {
                // Runs on every path, including the early returns.
                FileUtil.SafeDeleteFile(file);
                if (rmExitCodeFile) {
                    FileUtil.SafeDeleteFile(exitCodeFile);
                }
            }
        }

        public static String Executable
        {
            get
            {
                return RUNNER_NAME;
            }
        }

        public static String CommandLine(ITestRunArguments args)
        {
            // Each call writes the arguments to a new temp file whose path appears in the result.
            return XmlTestArguments.CommandLine(args, Path.GetTempFileName());
        }

        public static String[] CommandLineArgs(ITestRunArguments args)
        {
            return XmlTestArguments.CommandLineArgs(args, Path.GetTempFileName());
        }

        /// <summary>
        /// Returned whenever the launcher's exit code cannot be read.
        /// </summary>
        private const int Nonzero = -42;

        private readonly IProcessRun myRunner;
        private readonly IBuildRunnerErrorMessage myErrorMessage;
        private readonly ITextMessage myMessage;
    }
}
