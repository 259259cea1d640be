/*
 * A per-assembly action that sends each NUnit TestResult stored on an AssemblyTest to the
 * formatter and to build messages. It returns how many results were failures so the runner can add
 * them to its total. Null results are only logged. Failing results are reported as FAILURE when a
 * halt flag is set, and as WARNING otherwise.
 */
using System;
using log4net;

using NUnit.Core;

using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher {


	public class ProcessResultAction : TryOneAssemblyTest {
		/// <summary>
		/// The logger is named after NUnitRunnerBase, so its entries appear under that name.
		/// </summary>
		private static readonly ILog LOG = LogManager.GetLogger(typeof(NUnitRunnerBase));

		readonly IFormatter myFormatter;
		readonly NUnitArguments myNUnitArguments;

		public ProcessResultAction(ITextMessage message,
			IBuildStatusServiceMessage errorReporter, ITestRunArguments testRunArguments,
			IFormatter formatter, NUnitArguments nUnitArguments, AssemblyTest test)
			: base(message, errorReporter, testRunArguments, test) {
			myFormatter = formatter;
			myNUnitArguments = nUnitArguments;
		}

		protected override int Action(AssemblyTest test)
		{
			int failedTestCount = 0;
			// Example: three results of which one has IsFailure set return 1.
			foreach (var testResult in test.TestResults)
			{
				failedTestCount += ProcessTestResult(test.AssemblyFile, test.TestElement, testResult);
			}

			return failedTestCount;
		}

		int ProcessTestResult(string testAssembly, NUnitTestArguments testElement, TestResult result) {
			int count = 0;

		    if (result == null)
				LOG.Debug("Tests finished: returned null result");
			else
				LOG.DebugFormat("Tests finished: {0}, executed {1}, stacktrace {2}, failed {3}",
					result, result.Executed, result.StackTrace, result.IsFailure);

		    // Null results are not formatted.
		    if (result != null) myFormatter.FormatResult(testElement, result, myNUnitArguments.Formatters);
			if (result == null || result.IsFailure) {
				LOG.InfoFormat("result == null || result.IsFailure for {0}", testAssembly);
				if (result != null) {
					// A failing result adds exactly 1, however many tests inside it failed.
					count++; // failed test count
					// Only the wording depends on the halt flags here; stopping the run happens in
					// NUnitRunnerBase.
					if (testElement.HaltOnFailure || myTestRunArguments.HaltOnFirstFailure) {
						string message = string.Format("Some test(s) failed in {0}, tests run terminated. {1}", testAssembly, result.Message);
						LOG.Info(message);
						myMessage.Message(DateTime.Now, message, Status.FAILURE);
					} else {
						string message = string.Format("Some test(s) failed in {0}, tests run continued. {1}", testAssembly, result.Message);
						LOG.Info(message);
						myMessage.Message(DateTime.Now, message, Status.WARNING);
					}
				}
				else
					LOG.InfoFormat("No test result has been returned from NUnit");
			}
			return count;
		}
	}
}
