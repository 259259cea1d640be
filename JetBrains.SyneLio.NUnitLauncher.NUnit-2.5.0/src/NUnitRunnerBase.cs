/*
 * Drives a whole test run in one process. It reads the assemblies listed in the NUnit arguments,
 * then for each assembly it loads a test domain, runs the tests, disposes the domain and processes
 * the results. Each step is a TryOneAssembly action made by an injected factory, and DoTry adds
 * the count the action returns to myFailedTestCount, which is shared across the run. When the
 * ordering strategy is not empty, a first pass runs only the selected tests in every assembly
 * before a second pass runs the rest. Run turns exceptions into exit codes.
 */
using System;
using System.Collections;
using System.IO;

using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;

namespace JetBrains.SyneLio.NUnitLauncher {
	[ComponentImplementation]
	public class NUnitRunnerBase{
		readonly ITestOrderingStrategy myStrategy;
		readonly LoadAssembliesActionFactory myLoadFactory;
		readonly RunTestActionFactory myRunFactory;
		readonly ProcessResultActionFactory myResultFactory;
		readonly LoadTestDomainActionFactory myLoadTestDomainFactory;
		readonly DisposeOneAssemblyActionFactory myDisposeFactory;
		readonly ITextMessage myMessage;
		protected readonly NUnitArguments myNUnitArguments;
		readonly ITestRunArguments myTestRunArguments;
		/// <summary>
		/// The running total of counts returned by actions through DoTry. It is checked after each
		/// assembly's results are processed to decide whether to halt.
		/// </summary>
		int myFailedTestCount = 0;

		public NUnitRunnerBase(ITestRunArguments main,
			NUnitArguments nunit,
			ITextMessage message,
			LoadAssembliesActionFactory loadFactory, ITestOrderingStrategy strategy,
			ProcessResultActionFactory resultFactory, RunTestActionFactory runFactory,
			DisposeOneAssemblyActionFactory disposeFactory, LoadTestDomainActionFactory loadTestDomainFactory) {
			
			myNUnitArguments = nunit;
			myLoadTestDomainFactory = loadTestDomainFactory;
			myDisposeFactory = disposeFactory;
			myRunFactory = runFactory;
			myResultFactory = resultFactory;
			myStrategy = strategy;
			myLoadFactory = loadFactory;
			myTestRunArguments = main;
			myMessage = message;
		}

		void DoTry(TryOneAssembly aTry) {
			myFailedTestCount += aTry.Do();
		}

		/// <summary>
		/// Returns RunInternal's 0 or 1. A BuildException gives -1 only when HaltOnError is set,
		/// otherwise 0. A WarningException gives 0, and any other exception gives -1.
		/// </summary>
		public int Run() {
			try {
				return RunInternal();
			}
			catch (BuildException e) {
			    // A LoggedBuildException is not messaged again; only the exit code is derived from
			    // it.
			    if (!(e is LoggedBuildException))
			    {
			        myMessage.Message(DateTime.Now, e.Message, Status.ERROR);
			        if (e.InnerException != null)
			            myMessage.Message(DateTime.Now, ExceptionFormatter.FormatExceptionWithMessage(e.InnerException),
			                Status.ERROR);
			    }
				return myTestRunArguments.HaltOnError ? -1 : 0;
			}
			catch (WarningException e) {
				myMessage.Message(DateTime.Now, e.Message, Status.WARNING);
				return 0;
			}
			catch (Exception e) {
				myMessage.Message(DateTime.Now, ExceptionFormatter.FormatExceptionWithMessage(e), Status.ERROR);
				return -1;
			}
		}

		/// <summary>
		/// Each load action receives the shared result list together with its assembly path and
		/// test element. Paths missing on disk get a warning and no action.
		/// </summary>
		public AssemblyTest[] ReadTests() {
			var result = new ArrayList();
			foreach (var test in myNUnitArguments.Tests) {
				foreach (string assembly in test.TestAssemblies) {
					if (!File.Exists(assembly)) {
						myMessage.Message(DateTime.Now, "Assembly file \"" + assembly + "\" does not exist. Assembly is skipped.",
							Status.WARNING);
						continue;
					}

					DoTry(myLoadFactory.CreateAction(result, assembly, test));
				}
			}

			// ToArray with a type throws if any element in the list is not an AssemblyTest.
			return (AssemblyTest[]) result.ToArray(typeof (AssemblyTest));
		}

		int RunInternal() {
			AssemblyTest[] tests = ReadTests();
			string message = string.Format("Running {2} tests under .NET Framework {0} {1}",
				ParseUtil.ToString(CurrentEnvironment.Version()),
				ParseUtil.ToString(CurrentEnvironment.Platform()), myNUnitArguments.PluginNameInternal);
			myMessage.Message(DateTime.Now, message, Status.DEBUG);

            // Phase 1 runs only the tests the strategy selects, in every assembly.
            if (!myStrategy.IsEmpty)
            {
                myMessage.Message(DateTime.Now, "SyneLio Test Reordering. Phase 1: Running selected tests.", Status.DEBUG);
                
                for (var idx = 0; idx < tests.Length; idx++)
                {
                    AssemblyTest test = tests[idx];
                    // True puts the listener into recent-test mode. Each phase loads and disposes
                    // the domain itself, so with reordering every assembly is loaded twice.
                    RunOneAssembly(test, myStrategy, true);
                }
                
                myMessage.Message(DateTime.Now, "SyneLio Test Reordering. Phase 2: Running the rest of the tests.", Status.DEBUG);
            }

            // The follow-up strategy is used even when phase 1 was skipped.
            ITestOrderingStrategy modeForAllOtherTest = myStrategy.ForAllOtherTests();

			for (var idx = 0; idx < tests.Length; idx++)
			{
			    AssemblyTest test = tests[idx];
			    RunOneAssembly(test, modeForAllOtherTest, false);
			    // Results are processed once per assembly, after its phase-2 run.
			    DoTry(myResultFactory.Create(test));

			    // Stops after the first assembly that leaves the total above zero, if the global
			    // flag or this element's flag asks for it. Example: with three assemblies, if the
			    // first reports 2 failures, the run returns 1 and the other two are never run.
			    if (myFailedTestCount > 0 &&
			        (myTestRunArguments.HaltOnFirstFailure || test.TestElement.HaltOnFailure))
			    {
			        myMessage.Message(DateTime.Now, string.Format("{0} Test(s) failed.", myFailedTestCount),
			            Status.ERROR);
			        return 1; // stop on first failed test
			    }
			}

			// Without HaltOnFailureAtEnd, a run with failures still returns 0.
			if (myFailedTestCount > 0 && myTestRunArguments.HaltOnFailureAtEnd) {
				myMessage.Message(DateTime.Now, string.Format("{0} Test(s) failed.", myFailedTestCount), Status.ERROR);
				return 1; // here because we should stop in the end
			}

			return 0;
		}

		/// <summary>
		/// Load, run, dispose: the run step works on the domain the load step created.
		/// </summary>
		void RunOneAssembly(AssemblyTest test, ITestOrderingStrategy strategy, bool isRecentTestMode) {
			DoTry(myLoadTestDomainFactory.Create(test));
			DoTry(myRunFactory.Create(test, strategy, isRecentTestMode));
			DoTry(myDisposeFactory.Create(test));
		}
	}
}
