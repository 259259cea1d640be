/*
 * Splits one test-run argument set into one argument set per test assembly and wraps each in an
 * AsProcess runner, all inside the constructor via SplitAssemblies. ProcessRunner then hands out
 * that array, and PlugableRunner always returns an empty one. Each produced set is a clone of the
 * original whose NUnit plugin entry is replaced by settings naming exactly one assembly, with
 * RunProcessPerAssembly cleared.
 */
using System.Collections;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnit;
using log4net;
using IMessage=JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage;

namespace JetBrains.SyneLio.NUnitLauncher
{
    public class NUnitPerAssemblyTestRunnerImpl : ITestRunner
    {
        private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

        /// <summary>
        /// Holds one runner per assembly, in the order SplitAssemblies produced them; it is empty
        /// when the NUnit plugin arguments could not be loaded.
        /// </summary>
        private readonly IProcessTestRunner[] myProcessRunnes;

        public NUnitPerAssemblyTestRunnerImpl(ITestRunArguments arguments, IMessage message, NUnitPluginType pluginType)
        {
            TestRunArguments[] splitArguments = SplitAssemblies(arguments, pluginType);
            myProcessRunnes = new IProcessTestRunner[splitArguments.Length];
            for (int i = 0; i < splitArguments.Length; i++)
            {
                myProcessRunnes[i] = new AsProcess(splitArguments[i]);
            }
        }

        private static TestRunArguments[] SplitAssemblies(ITestRunArguments orig, NUnitPluginType pluginType)
        {
            NUnitArguments origNUnitArgs = pluginType.Load(orig);
            // A null load yields zero runners rather than an error.
            if (origNUnitArgs == null) return new TestRunArguments[0];

            ArrayList argsList = new ArrayList();

            NUnitTestArguments[] testArguments = origNUnitArgs.Clone().Tests;
            foreach (NUnitTestArguments arg in testArguments)
            {
                string[] testAssemblies = arg.TestAssemblies;
                foreach (string assembly in testAssemblies)
                {
                    NUnitArguments newNUnitArgs = origNUnitArgs.Clone();
                    // Cleared so that OneProcessNUnitRunnerFactory's check on
                    // RunProcessPerAssembly picks the single-process runner for this set instead
                    // of splitting it again.
                    newNUnitArgs.RunProcessPerAssembly = false;
                    NUnitTestArguments newTestArgs = arg.Clone();
                    // Example: a test element listing a.dll and b.dll yields two argument sets,
                    // one with {a.dll} and one with {b.dll}, each keeping the element's other
                    // settings.
                    newTestArgs.TestAssemblies = new string[]{assembly};
                    newNUnitArgs.Tests = new NUnitTestArguments[]{newTestArgs};
                    TestRunArguments newArg = orig.Clone();
                    // Removing the original entry first keeps the clone from carrying both the
                    // original and the rewritten NUnit settings.
                    newArg.RemovePlugin(pluginType.PluginName);
                    newArg.AddPlugin(pluginType.Save(newNUnitArgs));

                    argsList.Add(newArg);
                    if (LOG.IsDebugEnabled)
                    {
                        LOG.DebugFormat("AssemplyPerProcess creted argument: \n{0}", TestRunArgumentsHelper.ToString(newArg));
                    }
                }
            }

            return (TestRunArguments[]) argsList.ToArray(typeof (TestRunArguments));
        }

        public IPlugableTestRunner[] PlugableRunner
        {
            get { return new IPlugableTestRunner[0]; }
        }

        public IProcessTestRunner[] ProcessRunner
        {
            get { return myProcessRunnes; }
        }
    }
}
