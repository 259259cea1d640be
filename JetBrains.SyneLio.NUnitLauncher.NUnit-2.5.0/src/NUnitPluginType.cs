/*
 * A container component whose plugin name is read once from NUnitPluginName.NUnitName in the
 * constructor and logged at info level.
 */
using log4net;

using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnitLauncher {
	[ComponentImplementation]
	public class NUnitPluginType : NUnitPluginTypeBase {
		private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();
		readonly string myPluginName;

		public NUnitPluginType() {
			myPluginName = NUnitPluginName.NUnitName;
			LOG.InfoFormat("NUnit plugin name: {0}", myPluginName);
		}

		/// <summary>
		/// Returns the name stored at construction.
		/// </summary>
		public override string PluginName {
			get { return myPluginName; }
		}
	}
}
