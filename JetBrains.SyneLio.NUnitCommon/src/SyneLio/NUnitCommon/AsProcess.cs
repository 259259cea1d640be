/*
 * Describes an external test process and logs around its execution. One constructor targets the
 * launcher from TestRunnerHelper and passes the arguments as an XML file named on the command
 * line; the other copies executable, arguments, environment and platform from another process
 * runner. Executable, arguments and environment are read back from the stored process description.
 * The object acts as its own execution handler, logging at debug level before start and after
 * finish.
 */
using System;
using log4net;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils.Runtime;
using JetBrains.SyneLio.TestRunnerCommon;

namespace JetBrains.SyneLio.NUnitCommon
{
    public class AsProcess : IProcessTestRunner, IExecutionHandler
    {
        /// <summary>
        /// Text kept only for the debug log in BeforeStart.
        /// </summary>
        private readonly string myArgs;
        private readonly IRunProcess myRun;

        public AsProcess(ITestRunArguments args)
        {
            myArgs = TestRunArgumentsHelper.ToString(args);
            // TestRunnerHelper.CommandLineArgs writes a clone of the arguments to a new temp file
            // and yields "@@" followed by that file's full path; no extra environment variables
            // are added.
            myRun = ProcessRun.CreateArguments(TestRunnerHelper.Executable,
                args.PlatformVersion, args.PlatformType,
                TestRunnerHelper.CommandLineArgs(args.Clone()),
                new EnvironmentArg[0]);
        }

        public AsProcess(IProcessTestRunner runner)
        {
            // Log text is the executable followed by the arguments joined with "|", e.g. "run.exe
            // a|b".
            myArgs = runner.Executable + " " +  String.Join("|", runner.Arguments);
            myRun = ProcessRun.CreateArguments(
                runner.Executable, 
                ((IPlatfromTypeInfo) runner).PlatformVersion, 
                ((IPlatfromTypeInfo) runner).PlatformType,
                runner.Arguments,
                runner.AddtitionalEnvironment);

        }

        #region IRunProcess members

        public EnvironmentArg[] AddtitionalEnvironment
        {
            get
            {
                // environment the process was created with
                return myRun.AddtitionalEnvironment;
            }
        }

        public String Executable
        {
            get
            {
                return myRun.Executable;
            }
        }

        public String[] Arguments
        {
            get
            {
                return myRun.Arguments;
            }
        }

        /// <summary>
        /// This method called when process starts
        /// </summary>
        public void BeforeStart()
        {
            if (LOG.IsDebugEnabled)
            {
                LOG.DebugFormat("Start process {0} {1}", Executable, String.Join("|", Arguments));
                LOG.DebugFormat(myArgs);
            }
        }

        public void AfterFinish(IAfterFinishArguments argz)
        {
            LOG.Debug("Finished");
        }

        #endregion

        #region IPlatfromTypeInfo members

        /// <summary>
        /// Reports PlatformType.Default whatever platform the constructor was given.
        /// </summary>
        public PlatformType PlatformType
        {
            get { return PlatformType.Default; }
        }

        public PlatformVersion PlatformVersion
        {
            get { return PlatformVersion.Default; }
        }

        #endregion

        #region Private class members

        private static readonly ILog LOG = LogManager.GetLogger(typeof(AsProcess));

        #endregion

        #region IdeaTestRunner members

        public IExecutionHandler GetExecutionHandler()
        {
            return this;
        }

        public bool IsPureTestRunnerProcess
        {
            get
            {
                // this is a wrapper to run idea test
                return false;
            }
        }

        #endregion
    }
}
