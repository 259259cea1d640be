/*
 * Drives an in-process NUnit run: it reads the configured test assemblies, runs each through
 * load-domain, run and dispose steps, processes results, and turns failure counts and exceptions
 * into an exit code. Every step is an action object from one of the injected factories and goes
 * through DoTry, which adds the step's returned count to the shared myFailedTestCount. When the
 * ordering strategy is not empty, a first pass runs only the selected tests in every assembly. A
 * second pass then runs the others with the strategy from ForAllOtherTests and processes each
 * assembly's results. Halt rules are checked after each assembly's result step and again at the
 * end.
 */
using System;
using System.Collections;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using log4net;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.Utils.Runtime;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnitLauncher
{
    [ComponentImplementation]
    public class NUnitRunnerBase
    {
        private readonly ITestOrderingStrategy myStrategy;
        private readonly LoadAssembliesActionFactory myLoadFactory;
        private readonly RunTestActionFactory myRunFactory;
        private readonly ProcessResultActionFactory myResultFactory;
        private readonly LoadTestDomainActionFactory myLoadTestDomainFactory;
        private readonly DisposeOneAssemblyActionFactory myDisposeFactory;
        private readonly JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage myMessage;
        protected readonly NUnitArguments myNUnitArguments;
        private readonly ITestRunArguments myTestRunArguments;
        /// <summary>
        /// Running total of the counts returned by every DoTry step; it is never reset, so load
        /// steps, both passes and all assemblies add into it.
        /// </summary>
        private int myFailedTestCount;

        public NUnitRunnerBase(ITestRunArguments main,
                               NUnitArguments nunit,
                               JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage message,
                               LoadAssembliesActionFactory loadFactory,
                               ITestOrderingStrategy strategy,
                               ProcessResultActionFactory resultFactory,
                               RunTestActionFactory runFactory,
                               DisposeOneAssemblyActionFactory disposeFactory,
                               LoadTestDomainActionFactory loadTestDomainFactory)
        {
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

        private void DoTry(TryOneAssembly aTry)
        {
            myFailedTestCount += aTry.Do();
        }

        /// <summary>
        /// Returns RunInternal's 0 or 1, or maps a caught exception to -1 or 0: build errors depend
        /// on HaltOnError, warnings give 0, and anything else gives -1.
        /// </summary>
        public int Run()
        {
            try
            {
                return RunInternal();
            }
            catch (BuildException e)
            {
                // A LoggedBuildException is not written out again here; other build exceptions
                // print their message plus the formatted inner exception when there is one.
                if (!(e is LoggedBuildException))
                {
                    myMessage.Message(DateTime.Now, e.Message, Status.ERROR);
                    if (e.InnerException != null)
                        myMessage.Message(DateTime.Now,
                                          ExceptionFormatter.FormatExceptionWithMessage(e.
                                                                                            InnerException),
                                          Status.ERROR);
                }
                // A build error fails the run with -1 only when HaltOnError is set; otherwise the
                // run counts as passed.
                if (myTestRunArguments.HaltOnError)
                    return -1;
                return 0;
            }
            catch (WarningException e)
            {
                myMessage.Message(DateTime.Now, e.Message, Status.WARNING);
                return 0;
            }
            catch (Exception e)
            {
                myMessage.Message(DateTime.Now,
                                  ExceptionFormatter.FormatExceptionWithMessage(e),
                                  Status.ERROR);
                return -1;
            }
        }


        /// <summary>
        /// Missing assembly files are only warned about and skipped. Each existing file goes to a
        /// load action that receives the shared tests list, which the returned array is built from,
        /// so the result can hold fewer entries than were listed. Any count a load action returns
        /// is added to myFailedTestCount.
        /// </summary>
        public AssemblyTest[] ReadTests()
        {
            ArrayList tests = new ArrayList();
            foreach (NUnitTestArguments testArgs in myNUnitArguments.Tests)
            {
                string[] assemblies = testArgs.TestAssemblies;

                foreach (string assembly in assemblies)
                {
                    if (!System.IO.File.Exists(assembly))
                    {
                        myMessage.Message(DateTime.Now, "Assembly file \"" + assembly + "\" does not exist. Assembly is skipped.",
                                          Status.WARNING);
                    }
                    else
                    {
                        DoTry(myLoadFactory.CreateAction(tests, assembly, testArgs));
                    }
                }
            }
            return (AssemblyTest[]) tests.ToArray(typeof (AssemblyTest));
        }


        private int RunInternal()
        {
            AssemblyTest[] tests = ReadTests();
            string msg = String.Format(
                "Running {2} tests under .NET Framework {0} {1}",
                ParseUtil.ToString(CurrentEnvironment.Version()),
                ParseUtil.ToString(CurrentEnvironment.Platform()), myNUnitArguments.PluginNameInternal);
            myMessage.Message(DateTime.Now, msg, Status.NORMAL);

            // Phase 1 runs only when the strategy has a selection. Each assembly is loaded, run
            // with isRecentTestMode true and disposed, with no result processing yet.
            if (!myStrategy.IsEmpty)
            {
                myMessage.Message(DateTime.Now, "SyneLio Test Reordering. Phase 1: Running selected tests.", Status.NORMAL);
                foreach (AssemblyTest test in tests)
                {
                    RunOneAssembly(test, myStrategy, true);
                }
                myMessage.Message(DateTime.Now, "SyneLio Test Reordering. Phase 2: Running the rest of the tests.", Status.NORMAL);
            }

            // Taken after phase 1; for SimpleOrderingStrategy it is built from the names accepted
            // during phase 1. With an empty strategy this is the only pass.
            ITestOrderingStrategy strategy = myStrategy.ForAllOtherTests();
            foreach (AssemblyTest test in tests)
            {
                RunOneAssembly(test, strategy, false);
                // Results are processed right after each assembly runs, so the failure count
                // checked below already includes this assembly.
                DoTry(myResultFactory.Create(test));
                // Example: with HaltOnFirstFailure set, if the first assembly adds 2 failures, the
                // loop reports "2 Test(s) failed." and returns 1 without running later assemblies;
                // an element's own HaltOnFailure has the same effect.
                if ((myFailedTestCount > 0) &&
                    (myTestRunArguments.HaltOnFirstFailure || test.TestElement.HaltOnFailure))
                {
                    myMessage.Message(DateTime.Now, string.Format("{0} Test(s) failed.", myFailedTestCount), Status.ERROR);
                    return 1;
                }
            }
            // Without a halt flag, failures still give 0; HaltOnFailureAtEnd turns any non-zero
            // total into 1 once all assemblies have run.
            if (myFailedTestCount > 0 && myTestRunArguments.HaltOnFailureAtEnd)
            {
                myMessage.Message(DateTime.Now, string.Format("{0} Test(s) failed.", myFailedTestCount), Status.ERROR);
                return 1;
            }
            else
                return 0;
        }

        /// <summary>
        /// Each assembly goes through load-domain, run and dispose in that order, and every step's
        /// count is added through DoTry.
        /// </summary>
        private void RunOneAssembly(AssemblyTest test, ITestOrderingStrategy strategy, bool isRecentTestMode)
        {
            DoTry(myLoadTestDomainFactory.Create(test));
            DoTry(myRunFactory.Create(test, strategy, isRecentTestMode));
            DoTry(myDisposeFactory.Create(test));
        }
    }
}
