/*
 * Chooses the runner for a test run from the NUnit plugin arguments: null when no NUnit settings
 * load, the per-assembly runner when RunProcessPerAssembly is set, and the in-process
 * NUnitTestRunnerImpl otherwise. Priority is fixed at 0.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.SyneLio.Utils.Runtime;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.Arguments;
using JetBrains.SyneLio.NUnitCommon.NUnitFactory;

namespace JetBrains.SyneLio.NUnitLauncher
{
    [ComponentImplementation]
    public class OneProcessNUnitRunnerFactory : INUnitRunnerFactory
    {
        private readonly IContainer myContainer;
        private readonly JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage myMessage;
        private readonly NUnitPluginType myPluginType;

        public OneProcessNUnitRunnerFactory(IContainer container, JetBrains.BuildServer.CommonLoggers.Messages.ITextMessage message, NUnitPluginType pluginType)
        {
            myPluginType = pluginType;
            myContainer = container;
            myMessage = message;
        }

        public int Priority
        {
            get { return 0; }
        }

        public ITestRunner CreateRunner(ITestRunArguments myArguments)
        {
            var pluginArgs = myPluginType.Load(myArguments);
            // Null here means no NUnit settings were loaded from the arguments, so no runner is
            // created.
            if (pluginArgs == null) return null;
        	if(!pluginArgs.RunProcessPerAssembly)
        	{
	            return new NUnitTestRunnerImpl(myArguments, myContainer, myMessage, pluginArgs);
        	}else
        	{
        		// The per-assembly runner reloads the plugin arguments itself through the plugin
        		// type, so pluginArgs is not passed on.
        		return new NUnitPerAssemblyTestRunnerImpl(myArguments, myMessage, myPluginType);
        	}
        }
    }
}
