/*
 * Creates AssemblyTest objects from the message sinks, flusher, runner provider and agent
 * utilities injected into the factory.
 */
using JetBrains.BuildServer.CommonLoggers;
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnitLauncher
{
    [ComponentImplementation]
    public class AssemblyTestFactory
    {
        private readonly ITextMessage myMessage;
        private readonly IFlushable myFlush;
        private readonly INUnitRunnerProvider myProvider;
        private readonly ITestMessage myTestMessage;
        private readonly IAgentUtil myUtil;

        public AssemblyTestFactory(ITextMessage message, IFlushable flush, INUnitRunnerProvider provider, ITestMessage testMessage,IAgentUtil util)
        {
            myMessage = message;
            myFlush = flush;
            myTestMessage = testMessage;
            myProvider = provider;
            myUtil = util;
        }

        /// <summary>
        /// Only constructs the AssemblyTest; its test domain is not loaded yet. LoadTestDomain must
        /// run before Run, which otherwise returns without running anything.
        /// </summary>
        public AssemblyTest CreateLoaded(NUnitTestArguments args, string assemblyFile)
        {
            var assembly = new AssemblyTest(myProvider, assemblyFile, args, myMessage, myTestMessage, myFlush, myUtil);
            return assembly;
        }
    }
}
