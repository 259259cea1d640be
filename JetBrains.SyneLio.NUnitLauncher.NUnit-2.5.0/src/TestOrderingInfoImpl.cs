/*
 * Reads the ordering mode and the recently failed test names from agent build parameters once, at
 * construction.
 */
using System;
using System.Collections;
using System.IO;

using log4net;

using JetBrains.BuildServer.CommonLoggers;
using JetBrains.Container;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnitLauncher {
	[Serializable]
	[ComponentImplementation]
	public class TestOrderingInfoImpl : TestOrderingInfo {
		readonly RiskGroupMode myMode;
		/// <summary>
		/// Starts empty, so a missing or unreadable file leaves no names.
		/// </summary>
		readonly String[] myTestNames = new String[0];

		private static readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

		public TestOrderingInfoImpl(IAgentParameters util) {
			string parameter = util.GetBuildParameter(RUN_RISK_GROUP_TESTS_FIRST_PARAM);
			// Example: a value containing "recentlyFailed" gives
			// RECENTLY_FAILED_AND_NEW_AND_MODIFIED; a null value or any value without it gives
			// NEW_AND_MODIFIED. RECENTLY_FAILED and DISABLED are never produced here.
			myMode = parameter == null || !StringUtil.Contains(parameter, RECENTLY_FAILED_VALUE) ? RiskGroupMode.NEW_AND_MODIFIED : RiskGroupMode.RECENTLY_FAILED_AND_NEW_AND_MODIFIED;
			LOG.Info("Recently failed tests mode: " + myMode);

			String listfile = util.GetBuildParameter(RECENTLY_FAILED_TESTS_FILE_PARAM);
			if (listfile != null && File.Exists(listfile)) {
				LOG.DebugFormat("Parsing {0} for testNames", listfile);
				try {
					ArrayList names = new ArrayList();
					String name;
					using (TextReader reader = File.OpenText(listfile)) {
						while ((name = reader.ReadLine()) != null) {
							// Lines are trimmed, and blank lines are skipped.
							name = name.Trim();
							if (name.Length == 0)
								continue;
							names.Add(name);
						}
					}
					// Assigned only after the whole file is read, so an error partway through
					// keeps the empty array.
					myTestNames = (String[])names.ToArray(typeof(String));
				}
				catch (Exception e) {
					LOG.Warn("Failed to load testnames from " + listfile, e);
				}
			}

			if (LOG.IsInfoEnabled) {
				LOG.InfoFormat("RiskTestGroup mode is {0}, environment value is '{1}'", myMode, parameter);
				LOG.InfoFormat("TestOrderNames are [{0}]", string.Join(", ", myTestNames));
			}
		}

		public override RiskGroupMode Mode {
			get { return myMode; }
		}

		public override String[] TestNames {
			get { return myTestNames; }
		}
	}
}
