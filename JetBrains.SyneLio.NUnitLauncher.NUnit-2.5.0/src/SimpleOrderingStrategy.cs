/*
 * An ordering strategy that accepts only the test classes named in the list from TestOrderingInfo
 * and remembers each accepted name. It hands those names to a ForAllOtherOrderingStrategy for the
 * second phase. The remembered list grows only as RunClass is called, so ForAllOtherTests reflects
 * the calls made before it.
 */
using System;
using System.Collections;

using log4net;
using log4net.Config;

using JetBrains.Container;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;

namespace JetBrains.SyneLio.NUnitLauncher {
	[ComponentImplementation]
	[Serializable]
	public class SimpleOrderingStrategy : EternalMarshalByRef, ITestOrderingStrategy {
		readonly TestNamesSet myTestList;
		readonly ArrayList myRunnedTests = new ArrayList();

		private readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

		public SimpleOrderingStrategy(TestOrderingInfo info) {

			LOG.InfoFormat("Info.Mode:{0}",info.Mode);
			myTestList = new TestNamesSet(CreateTestsList(info));
		}

		/// <summary>
		/// DISABLED and NEW_AND_MODIFIED give an empty list, the two recently-failed modes copy
		/// TestNames, and any other mode throws.
		/// </summary>
		private static ArrayList CreateTestsList(TestOrderingInfo info) {
			switch (info.Mode) {
				case RiskGroupMode.DISABLED:
				case RiskGroupMode.NEW_AND_MODIFIED:
					return new ArrayList();
				case RiskGroupMode.RECENTLY_FAILED:
				case RiskGroupMode.RECENTLY_FAILED_AND_NEW_AND_MODIFIED:
					return new ArrayList(info.TestNames);
			}
			throw new Exception("Recently failed tests mode: " + info.Mode + " is not supported");
		}

		public bool RunClass(string name) {
			bool result = RunClassInternal(name);
			LOG.DebugFormat("Requested-->{0}. " + (result ? "Accepted" : "Rejected"), name);
			return result;
		}

		private bool RunClassInternal(string name) {
			if (myTestList.Contains(name)) {
				// A name requested twice is recorded twice.
				myRunnedTests.Add(name);
				return true;
			}

			return false;
		}

		public bool IsEmpty { get { return myTestList.IsEmpty; } }

		public ITestOrderingStrategy ForAllOtherTests() {
			return new ForAllOtherOrderingStrategy(myRunnedTests);
		}
	}
}
