/*
 * Runs NUnit tests in the current process. It validates the NUnit arguments, registers the
 * arguments in the container and resolves NUnitRunnerBase to perform the run. Run maps each
 * failure stage to its own exit code: -1 when there are no NUnit arguments, -11 when there is
 * nothing to test, -2 when resolving or running throws, and otherwise the runner's own result. The
 * class serves as its own single pluggable runner and offers no process runners.
 */
using System;
using System.IO;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using log4net;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnitLauncher
{
    public class NUnitTestRunnerImpl : ITestRunner, IPlugableTestRunner
    {
        private static readonly ILog LOG = LogManager.GetLogger(typeof (NUnitTestRunnerImpl));

        private readonly ITestRunArguments myArguments;
        private readonly IContainer myContainer;
        private readonly JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage myMessage;
        private readonly NUnitArguments myNUnitArguments;

        public NUnitTestRunnerImpl(ITestRunArguments arguments,
                                   IContainer container,
                                   JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage message,
                                   NUnitArguments nUnitArguments)
        {
            myArguments = arguments;
            myMessage = message;
            myContainer = container;
            myNUnitArguments = nUnitArguments;
        }

        /// <summary>
        /// Counts listed assemblies that exist on disk. It fails with a warning both when no test
        /// elements are given and when none of the listed files exists, so one existing file among
        /// many missing ones is enough to proceed.
        /// </summary>
        private bool CheckThereAreAssembliesToTest()
        {
            // consider the case we just run NUnit without any arguments
            if (myNUnitArguments.Tests == null || myNUnitArguments.Tests.Length == 0)
            {
                myMessage.Message(DateTime.Now, "There are no tests to run", Status.WARNING);
                return false;
            }

            int count = 0;
            foreach(var test in myNUnitArguments.Tests)
            {
                foreach (string assembly in test.TestAssemblies)
                {
                    if (File.Exists(assembly))
                    {
                        count++;
                    }
                }
            }

            if (count == 0)
            {
                myMessage.Message(DateTime.Now, "The list of assemblies to run tests on is empty", Status.WARNING);
                return false;
            }

            return true;
        }

        public int Run()
        {
            // Checked before CheckThereAreAssembliesToTest, which dereferences myNUnitArguments.
            if (myNUnitArguments == null)
            {
                LOG.Error("Failed to start tests without parameters.");
                Console.Error.WriteLine("Failed to start tests without parameters.");
                if (LOG.IsDebugEnabled)
                {
                    LOG.Debug(TestRunArgumentsHelper.ToString(myArguments));
                }
                return -1;
            }
            if (!CheckThereAreAssembliesToTest())
            {
                return -11;
            }
            
            myMessage.Message(DateTime.Now, "Start SyneLio NUnit Test Runner", Status.NORMAL);

            // Register -params
            myContainer.RegisterComponent(myArguments);
            // Registration must precede GetComponent, because NUnitRunnerBase and its factories
            // take these arguments in their constructors.
            myContainer.RegisterComponent(myNUnitArguments);

            try
            {
                // NUnitRunnerBase.Run catches exceptions from the run itself, so failures reaching
                // this catch come from resolving the component graph or from that method's own
                // reporting.
                return ((NUnitRunnerBase) myContainer.GetComponent(typeof (NUnitRunnerBase))).Run();
            }
            catch (Exception e)
            {
                LOG.Error("Exception while running the test", e);
                myMessage.ErrorMessage(DateTime.Now, "Test runner failed with internal error",
                                       ExceptionFormatter.FormatExceptionWithMessage(e));
                Console.Error.WriteLine(ExceptionFormatter.FormatExceptionWithMessage(e));
                return -2;
            }
        }

        public IPlugableTestRunner[] PlugableRunner
        {
            // Returns a fresh one-element array holding this instance on each call.
            get { return new IPlugableTestRunner[] {this}; }
        }

        public IProcessTestRunner[] ProcessRunner
        {
            get { return new IProcessTestRunner[0]; }
        }
    }
}
