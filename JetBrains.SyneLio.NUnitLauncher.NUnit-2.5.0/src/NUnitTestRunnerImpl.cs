/*
 * The entry runner for in-process NUnit runs. It checks that NUnit arguments exist and that at
 * least one listed assembly file is present, registers the arguments in the container, then
 * resolves NUnitRunnerBase from it and returns its exit code. It offers itself as the only
 * pluggable runner and offers no process runners.
 */
using System;
using System.Diagnostics;
using System.IO;

using log4net;

using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnitLauncher {
	public class NUnitTestRunnerImpl : ITestRunner, IPlugableTestRunner {
		private static readonly ILog LOG = LogManager.GetLogger(typeof(NUnitTestRunnerImpl));

		readonly ITestRunArguments myArguments;
		readonly IContainer myContainer;
		readonly ITextMessage myMessage;
		readonly NUnitArguments myNUnitArguments;

		public NUnitTestRunnerImpl(
			ITestRunArguments arguments, IContainer container,
			ITextMessage message, NUnitArguments nUnitArguments) {
			myArguments = arguments;
			myMessage = message;
			myContainer = container;
			myNUnitArguments = nUnitArguments;
		}
	    /// <summary>
	    /// Warns and fails when there are no test entries, or when none of their assembly paths
	    /// exist on disk; one existing file is enough to proceed.
	    /// </summary>
	    private bool CheckThereAreAssembliesToTest() {
			if (myNUnitArguments.Tests == null || myNUnitArguments.Tests.Length == 0) {
				myMessage.Message(DateTime.Now, "There are no tests to run", Status.WARNING);
				return false;
			}

			int count = 0;
			foreach (NUnitTestArguments test in myNUnitArguments.Tests) {
				foreach (string assembly in test.TestAssemblies) {
					if (File.Exists(assembly))
						count++;
				}
			}

			if (count == 0) {
				myMessage.Message(DateTime.Now, "The list of assemblies to run tests on is empty", Status.WARNING);
				return false;
			}

			return true;
		}

		/// <summary>
		/// Exit codes: -1 for missing NUnit arguments, -11 when there are no assemblies, -2 for an
		/// unexpected exception, otherwise NUnitRunnerBase's result.
		/// </summary>
		public int Run() {
			if (myNUnitArguments == null) {
				LOG.Error("Failed to start tests without parameters.");
				Console.Error.WriteLine("Failed to start tests without parameters.");
				if (LOG.IsDebugEnabled)
					LOG.Debug(TestRunArgumentsHelper.ToString(myArguments));
				return -1;
			}
			if (!CheckThereAreAssembliesToTest())
				return -11;
			myMessage.Message(DateTime.Now, "Start SyneLio NUnit Test Runner", Status.DEBUG);
			// Registration must come before GetComponent, because NUnitRunnerBase and its
			// factories take ITestRunArguments and NUnitArguments in their constructors.
			myContainer.RegisterComponent(myArguments);
			myContainer.RegisterComponent(myNUnitArguments);
			try {
				return ((NUnitRunnerBase)myContainer.GetComponent(typeof(NUnitRunnerBase))).Run();
			} catch(Exception e) {
				LOG.Error("Exception while running the test", e);
				myMessage.ErrorMessage(DateTime.Now, "Test runner failed with internal error", 
					ExceptionFormatter.FormatExceptionWithMessage(e));
				Console.Error.WriteLine(
					ExceptionFormatter.FormatExceptionWithMessage(e));
				return -2;
			}
		}

        public IPlugableTestRunner[] PlugableRunner
        {
            // A new one-element array is built on each call.
            get { return new IPlugableTestRunner[] { this, }; }
        }

        public IProcessTestRunner[] ProcessRunner
        {
            get { return new IProcessTestRunner[0]; }
        }
	}
}
