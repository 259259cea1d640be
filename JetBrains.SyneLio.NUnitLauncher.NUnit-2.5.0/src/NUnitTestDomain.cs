/*
 * An AppDomainWrapper for one test assembly and its config file. It creates NUnit TestRunner
 * instances inside the domain and decides how a failed domain unload is reported. The reaction is
 * chosen by a build parameter read through IAgentUtil at the moment the unload fails.
 */
using System;
using System.IO;
using System.Threading;

using NUnit.Core;
using NUnit.Core.Filters;

using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnitLauncher {
	public class NUnitTestDomain : AppDomainWrapper {
		private readonly ITextMessage myMessage;
		private readonly ITestMessage myTestMessage;
		private readonly IFlushable myFlush;
		private readonly IAgentUtil myUtil;
		private readonly string myAssemblyFile;

		public NUnitTestDomain(FileInfo assemblyFile, FileInfo configFile, ITextMessage message, ITestMessage testMessage, IFlushable flush, IAgentUtil util)
			: base(assemblyFile, configFile) {
			// The full path is kept, but only the file name appears in messages.
			myAssemblyFile = assemblyFile.FullName;
			myMessage = message;
			myTestMessage = testMessage;
			myFlush = flush;
			myUtil = util;
		}

		protected override void HandleCannotUnloadDomainException(Exception e) {
			String domainname = Path.GetFileName(myAssemblyFile);
			String msg = string.Format("AppDomain.Unload failed for assembly '{0}'.", domainname);
			String handler = myUtil.GetBuildParameter("synelio.agent.dotNet.nunit.appDomainUnloadFailed");
			// A missing parameter becomes an empty string and falls to the default branch; ToLower
			// makes the match case-insensitive.
			handler = handler == null ? "" : handler.ToLower();
			switch (handler) {
			// Reports the unload failure as a failed test named AppDomain.Unload(file name),
			// opened and closed around the problem message.
			case "astest":
					myMessage.Message(DateTime.Now, ExceptionFormatter.FormatExceptionWithMessage(e), Status.WARNING);
					String testName = "AppDomain.Unload(" + domainname + ")";
					myTestMessage.OpenTestBlock(DateTime.Now, testName);
					myTestMessage.TestProblemMessage(DateTime.Now, testName, msg, ExceptionFormatter.FormatExceptionWithMessage(e));
					myTestMessage.CloseTestBlock(DateTime.Now, testName);
					break;
				// Never returns: it repeats a FAILURE message, flushes, and sleeps 3 seconds in a
				// loop, keeping the process alive.
				case "hung":
					while (true) {
						myMessage.Message(DateTime.Now, (msg + " Waiting for debugger to attach."), Status.FAILURE);
						myFlush.FlushAndWait();
						Thread.Sleep(3000);
					}
				default:
					myMessage.Message(DateTime.Now, msg, Status.WARNING);
					myMessage.Message(DateTime.Now, ExceptionFormatter.FormatExceptionWithMessage(e), Status.WARNING);
				    break;
			}
		}

	    public TestRunner CreateTestRunner(Type testRunner)
	    {
	        // The cast throws InvalidCastException if the created object is not a TestRunner.
	        return (TestRunner) CreateInstance(testRunner);
	    }
	}

}
