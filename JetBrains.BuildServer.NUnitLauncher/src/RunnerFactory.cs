/*
 * Builds the test runner for parsed run arguments in two steps. FindTestRunner sorts the factories
 * by descending priority and keeps the first non-null runner, throwing if none is found.
 * DecorateTestRunnerWithExtensions then passes that runner through the extensions, also sorted by
 * descending priority. An extension that throws is reported and skipped, and the runner from the
 * step before it carries on.
 */
using System;
using System.Collections;
using JetBrains.Annotations;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using log4net;

namespace JetBrains.BuildServer.NAntLoggers
{
    /// <summary>
    /// Chooses the first test runner a factory creates, then wraps it with every extension.
    /// </summary>
    [ComponentImplementation]
    public class RunnerFactory
    {
        private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
        private readonly ITestRunnerFactory[] myFactories;
        private readonly ITestRunnerExtension[] myExtensions;
        private readonly IBuildRunnerErrorMessage myErrorMessage;

        public RunnerFactory(ITestRunnerFactory[] factories, ITestRunnerExtension[] extensions, IBuildRunnerErrorMessage errorMessage)
        {
            myFactories = factories;
            myErrorMessage = errorMessage;
            myExtensions = extensions;
        }

        [NotNull]
        public ITestRunner CreateTestRunner(ITestRunArguments arguments)
        {
            ITestRunner runner = FindTestRunner(arguments);
            return DecorateTestRunnerWithExtensions(runner, arguments);
        }

        [NotNull]
        private ITestRunner FindTestRunner(ITestRunArguments arguments)
        {
            // Copies the injected array into an ArrayList, so sorting leaves myFactories in its
            // injected order.
            ArrayList factories = new ArrayList(myFactories);
            // Factories are tried in descending priority; the first non-null runner wins.
            factories.Sort(new PriorityComparer(-1));
            
            // Stays null when myFactories is empty, which leads to the exception below.
            ITestRunner testRunner = null;
            foreach(ITestRunnerFactory factory in factories)
            {
                testRunner = factory.CreateRunner(arguments);
                if (testRunner != null) 
                    break;
            }
            
			// Throws rather than returning null, keeping the NotNull contract of CreateTestRunner.
			if (testRunner == null) 
				throw new Exception("Failed to find ITestRunner instance. No runner found.");
            
            LOG.Info("Test runner of type: " + testRunner.GetType() + " created.");
            return testRunner;
        }

        private ITestRunner DecorateTestRunnerWithExtensions([NotNull] ITestRunner runner, ITestRunArguments arguments)
        {
            // Sorted the same way as the factories. For example, with priorities 5 and 1, the
            // priority-5 extension extends the found runner first, and the priority-1 extension
            // receives its result.
            ArrayList extensions = new ArrayList(myExtensions);
            extensions.Sort(new PriorityComparer(-1));
            LOG.DebugFormat("TestRunnerExtensions created: {0}", extensions.Count);
            LOG.Debug("TestRunner created");

            // Each extension wraps the result of the previous one, so priority order sets the
            // nesting.
            foreach (ITestRunnerExtension extension in extensions)
            {
                LOG.DebugFormat("Filtering with runner {0}", extension.GetType().FullName);
                try
                {
                    // If Extend throws, runner keeps its previous value, so the failed extension
                    // is left out and later extensions still run.
                    runner = extension.Extend(runner, arguments);
                }
                catch (Exception e)
                {
                    // PresentableName prefixes the message so the error report names the extension
                    // that failed.
                    string message = string.Format("{0}: {1}", extension.PresentableName, e.Message);
                    LOG.Error(message, e);
                    myErrorMessage.RunnerErrorMessage(DateTime.Now, message, "");
                }
            }
            return runner;
        }
    }
}
