/*
 * Result step run once per assembly after its tests. It formats every TestResult of the assembly
 * with the configured formatters, reports failures as messages and returns how many results were
 * failures. NUnitRunnerBase adds that number to its failure count and bases its halt decisions on
 * it.
 */
using System;
using JetBrains.BuildServer.CommonLoggers.Messages;
using NUnit.Core;
using log4net;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnitLauncher
{
    public class ProcessResultAction : TryOneAssemblyTest
    {
        /// <summary>
        /// Logs under the NUnitRunnerBase logger name rather than this class's.
        /// </summary>
        private static readonly ILog LOG = LogManager.GetLogger(typeof (NUnitRunnerBase));
        private readonly IFormatter myFormatter;
        private readonly NUnitArguments myNUnitArguments;

        public ProcessResultAction(
            JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage message,
            JetBrains.BuildServer.CommonLoggers.Messages.IBuildStatusServiceMessage errorReporter,
            ITestRunArguments testRunArguments,
            IFormatter formatter,
            NUnitArguments nUnitArguments, AssemblyTest test)
            : base(message, errorReporter, testRunArguments, test)
        {
            myFormatter = formatter;
            myNUnitArguments = nUnitArguments;
        }

        /// <summary>
        /// Example: three results of which one failed and one is null give 1, because a null entry
        /// never counts.
        /// </summary>
        protected override int Action(AssemblyTest test)
        {
            int result = 0;
            foreach (TestResult testResult in test.TestResults)
            {
                result += ProcessTestResult(test.AssemblyFile, test.TestElement, testResult);
            }
            return result;
        }

        private int ProcessTestResult(String testAssembly, NUnitTestArguments testElement, TestResult result)
        {
            int count = 0;
            if (result == null)
            {
                LOG.Debug("Tests finished: returned null result");
            }
            else
            {
                LOG.DebugFormat("Tests finished: {0}, executed {1}, stacktrace {2}, failed {3}", result,
                                result.Executed,
                                result.StackTrace,
                                result.IsFailure);
            }
            if (result != null)
            {
                // Only non-null results are formatted, using the formatter list from the NUnit
                // arguments.
                myFormatter.FormatResult(testElement, result, myNUnitArguments.Formatters);
            }

            // A null result is only logged; a failed result counts as one failure, however many
            // tests inside it failed.
            if (result == null || result.IsFailure)
            {
                LOG.InfoFormat("result == null || result.IsFailure for {0}", testAssembly);

                if (result != null)
                {
                    count++;

                    // This only chooses wording and level: FAILURE saying the run is terminated
                    // when a halt flag applies, WARNING saying it continues otherwise. The stop
                    // itself happens in NUnitRunnerBase.
                    if (testElement.HaltOnFailure || myTestRunArguments.HaltOnFirstFailure)
                    {
                        string msg =
                            string.Format(
                                "Some test(s) failed in {0}, tests run terminated. {1}", testAssembly, result.Message);
                        LOG.Info(msg);
                        myMessage.Message(DateTime.Now, 
                            msg
                            , Status.FAILURE);
                    }
                    else
                    {
                        string msg =
                            string.Format(
                                "Some test(s) failed in {0}, tests run continued. {1}", testAssembly, result.Message);
                        LOG.Info(msg);
                        myMessage
                            .Message(
                            DateTime.Now, 
                            msg,
                            Status.WARNING);
                    }
                }
                else
                {
                    LOG.InfoFormat("No test result has been returned from NUnit");
                }
            }
            return count;
        }
    }
}
