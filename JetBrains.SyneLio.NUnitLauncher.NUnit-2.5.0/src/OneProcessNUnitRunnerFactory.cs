/*
 * Chooses the runner for a test run. It loads NUnit arguments through the plugin type and returns
 * null when none load, a per-assembly runner when RunProcessPerAssembly is set, and the in-process
 * NUnitTestRunnerImpl otherwise.
 */
using JetBrains.BuildServer.CommonLoggers.Messages;
using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.NUnitCommon.NUnitFactory;
using JetBrains.SyneLio.NUnitCommon.Arguments;

namespace JetBrains.SyneLio.NUnitLauncher {
	[ComponentImplementation]
	public class OneProcessNUnitRunnerFactory : INUnitRunnerFactory {

		readonly IContainer myContainer;
		readonly ITextMessage myMessage;

		readonly NUnitPluginType myPluginType;

		public OneProcessNUnitRunnerFactory(IContainer container, ITextMessage message, NUnitPluginType pluginType)
		{
			myPluginType = pluginType;
			myContainer = container;
			myMessage = message;
		}

		public int Priority {
			get { return 0; }
		}


		public ITestRunner CreateRunner(ITestRunArguments myArguments) {
			var nUnit = myPluginType.Load(myArguments);
			if (nUnit == null)
				return null;
			// The per-assembly runner gets the plugin type instead of the container or the loaded
			// NUnit arguments.
			if (nUnit.RunProcessPerAssembly)
				return new NUnitPerAssemblyTestRunnerImpl(myArguments, myMessage, myPluginType);
			return new NUnitTestRunnerImpl(myArguments, myContainer, myMessage, nUnit);
		}
	}
}
