/*
 * App-domain wrapper for one test assembly that creates an NUnit TestRunner inside the domain and
 * decides how a failed domain unload is reported. The reaction is chosen by the build parameter
 * synelio.agent.dotNet.nunit.appDomainUnloadFailed, which is read case-insensitively each time the
 * failure occurs.
 */
using System;
using System.IO;
using System.Threading;
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
    public class NUnitTestDomain: AppDomainWrapper
    {
        private readonly ITextMessage myMessage;
        private readonly ITestMessage myTestMessage;
        private readonly IFlushable myFlush;
        private readonly IAgentUtil myUtil;
        private readonly string myAssemblyFile;
        public NUnitTestDomain(FileInfo assemblyFile, FileInfo configFile, ITextMessage message, ITestMessage testMessage,
                               IFlushable flush, IAgentUtil util):
            base(assemblyFile, configFile, new string[0])
        {
            // Only the full path is kept; its file-name part is used in unload-failure messages.
            myAssemblyFile = assemblyFile.FullName;
            myMessage = message;
            myTestMessage = testMessage;
            myFlush = flush;
            myUtil = util;
        }

        protected override void HandleCannotUnloadDomainException(Exception e)
        {
            String assemblyShortName = Path.GetFileName(myAssemblyFile);
            String msg = String.Format("AppDomain.Unload failed for assembly '{0}'.", assemblyShortName);
            String assemblyUnloadFailedHandlingConfig = myUtil.GetBuildParameter("synelio.agent.dotNet.nunit.appDomainUnloadFailed");
            // A missing parameter becomes the empty string and falls to the default case; values
            // are lower-cased so "AsTest" and "astest" both match.
            assemblyUnloadFailedHandlingConfig = assemblyUnloadFailedHandlingConfig == null ? "" : assemblyUnloadFailedHandlingConfig.ToLower();
            switch (assemblyUnloadFailedHandlingConfig)
            {
                // Reports the failure as a test, e.g. AppDomain.Unload(MyTests.dll), carrying a
                // problem message so it appears among the test results, and also logs the
                // exception as a warning.
                case "astest":
                    myMessage.Message(DateTime.Now, ExceptionFormatter.FormatExceptionWithMessage(e), Status.WARNING);
                    String testName = "AppDomain.Unload(" + assemblyShortName + ")";
                    myTestMessage.OpenTestBlock(DateTime.Now, testName);
                    myTestMessage.TestProblemMessage(DateTime.Now, testName, msg,
                                                     ExceptionFormatter.FormatExceptionWithMessage(e));
                    myTestMessage.CloseTestBlock(DateTime.Now, testName);    
                    break;
                // This case never returns: every 3 seconds it repeats a failure message and
                // flushes, keeping the process alive so a debugger can attach.
                case "hung":
                    while (true)
                    {
                        myMessage.Message(DateTime.Now, msg + " Waiting for debugger to attach.", Status.FAILURE);
                        myFlush.FlushAndWait();
                        Thread.Sleep(3000);
                    }
                // Any other value, including an unset parameter, only logs the failure and the
                // exception as warnings.
                default:
                    myMessage.Message(DateTime.Now, msg, Status.WARNING);
                    myMessage.Message(DateTime.Now, ExceptionFormatter.FormatExceptionWithMessage(e), Status.WARNING);
                    break;
            }
        }

        public TestRunner CreateTestRunner(Type testRunner)
        {
            // Creates the given runner type with no constructor arguments through the base class
            // and casts the result to TestRunner; a type that is not a TestRunner fails at the
            // cast.
            return (TestRunner)CreateInstance(testRunner, new object[0]);
        }
    }
}
