/*
 * Splits the test run arguments into one argument set per test assembly and wraps each in an
 * AsProcess runner. The sets are exposed only as process runners.
 */
using System.Collections;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.BuildServer.CommonLoggers.Util;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using log4net;

namespace JetBrains.SyneLio.NUnitLauncher
{
    public class NUnitPerAssemblyTestRunnerImpl : ITestRunner
    {
        private readonly IProcessTestRunner[] myProcessRunnes;
        private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

        public NUnitPerAssemblyTestRunnerImpl(ITestRunArguments arguments, ITextMessage message, NUnitPluginType pluginType)
        {
            TestRunArguments[] runArgs = SplitAssemblies(arguments, pluginType);
            myProcessRunnes = new IProcessTestRunner[runArgs.Length];
            for (int i = 0; i < runArgs.Length; i++)
            {
                myProcessRunnes[i] = new AsProcess(runArgs[i]);
            }
        }

        private static TestRunArguments[] SplitAssemblies(ITestRunArguments orig, NUnitPluginType pluginType)
        {
            var args = pluginType.Load(orig);
            // If Load returns null, no runners are created.
            if (args == null)
                return new TestRunArguments[0];
            

            var split = new ArrayList();
            // Builds one argument set per test element and assembly; e.g. element A with a.dll and
            // b.dll plus element B with c.dll yields three.
            foreach (var testArg in args.Clone().Tests)
            {
                foreach (string testAssemblyFile in testArg.TestAssemblies)
                {
                    var ar = args.Clone();
                    // Each copy has RunProcessPerAssembly turned off and holds a single test
                    // element with a single assembly.
                    ar.RunProcessPerAssembly = false;
                    var testElement = testArg.Clone();
                    testElement.TestAssemblies = new[] { testAssemblyFile };
                    ar.Tests = new[] { testElement };

                    // The plugin entry in a clone of the original arguments is replaced by the
                    // saved single-assembly copy. Other plugins are kept as cloned.
                    var testRunArguments = orig.Clone();
                    testRunArguments.RemovePlugin(pluginType.PluginName);
                    testRunArguments.AddPlugin(pluginType.Save(ar));

                    split.Add(testRunArguments);
                    if (LOG.IsDebugEnabled)
                    LOG.DebugFormat("AssemplyPerProcess creted argument: \n{0}", TestRunArgumentsHelper.ToString(testRunArguments));
                }
            }
            return (TestRunArguments[])split.ToArray(typeof(TestRunArguments));
        }

        public IPlugableTestRunner[] PlugableRunner
        {
            // This runner supplies no pluggable runners, only process runners.
            get { return new IPlugableTestRunner[0]; }
        }

        public IProcessTestRunner[] ProcessRunner
        {
            get { return myProcessRunnes; }
        }
    }
}
