/*
 * An abstract source of the risk-group mode and test names used for ordering, together with the
 * build parameter names and values that subclasses read them from.
 */
using System;
using System.Text;

using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnitLauncher {
	[Serializable]
	public abstract class TestOrderingInfo : EternalMarshalByRef {

		protected const string RUN_RISK_GROUP_TESTS_FIRST_PARAM = "synelio.tests.runRiskGroupTestsFirst";
		protected const string RECENTLY_FAILED_VALUE = "recentlyFailed";
		protected const string NEW_AND_MODIFIED_VALUE = "newAndModified";

		protected const string RECENTLY_FAILED_TESTS_PARAM = "synelio.tests.recentlyFailedTests";
		protected const string RECENTLY_FAILED_TESTS_SEPARATOR = "\n";

		protected const string RECENTLY_FAILED_TESTS_FILE_PARAM = "synelio.tests.recentlyFailedTests.file";

		public abstract RiskGroupMode Mode { get; }
		public abstract String[] TestNames { get; }

		/// <summary>
		/// Each name is followed by ", ", so the output ends with a trailing separator, e.g.
		/// "TestInfo:RECENTLY_FAILED:A, B, ".
		/// </summary>
		public override String ToString() {
			StringBuilder sb = new StringBuilder();
			sb.Append("TestInfo:").Append(Mode).Append(":");
			foreach (string name in TestNames) {
				sb.Append(name).Append(", ");
			}
			return sb.ToString();
		}
	}
}
