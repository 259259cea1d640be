/*
 * Ordering strategy that selects a fixed set of test names to run first and records which of them
 * were actually accepted, together with the abstract description of that selection. The
 * constructor turns a TestOrderingInfo into the name set according to its mode. RunClass answers
 * membership queries and remembers accepted names, and ForAllOtherTests hands those recorded names
 * to a strategy for the remaining tests. TestOrderingInfo declares parameter names and constants
 * for its subclasses and exposes the mode and the names.
 */
using System;
using System.Collections;
using System.Linq;
using System.Text;
using JetBrains.Container;
using log4net;
using JetBrains.SyneLio.NUnitCommon;
using JetBrains.SyneLio.Utils;
using JetBrains.SyneLio.NUnitCommon.NUnit;

namespace JetBrains.SyneLio.NUnitLauncher
{
    /// <summary>
    /// internal class. used to imlement "TW-16748 recently changed test run first" feature
    /// </summary>
    [Serializable]
    [ComponentImplementation]
    public class SimpleOrderingStrategy : EternalMarshalByRef, ITestOrderingStrategy
    {
        private readonly TestNamesSet myTestList;
        private readonly ILog LOG = LogManagerHelper.GetCurrentClassLogger();

        /// <summary>
        /// Filled during the first pass; a name accepted twice is stored twice, since ArrayList
        /// does not deduplicate.
        /// </summary>
        private readonly ArrayList myRunnedTests = new ArrayList();

        public SimpleOrderingStrategy(TestOrderingInfo info)
        {
            LOG.InfoFormat("Info.Mode:{0}", info.Mode);
            myTestList = new TestNamesSet(CreateTestsList(info));
        }

        /// <summary>
        /// Only the recently-failed modes select anything. NEW_AND_MODIFIED and DISABLED give an
        /// empty list, which makes IsEmpty true, and any other mode throws from the constructor.
        /// </summary>
        private static ArrayList CreateTestsList(TestOrderingInfo info)
        {
            switch (info.Mode)
            {
                case RiskGroupMode.NEW_AND_MODIFIED:
                case RiskGroupMode.DISABLED:
                    return new ArrayList();
                case RiskGroupMode.RECENTLY_FAILED:
                case RiskGroupMode.RECENTLY_FAILED_AND_NEW_AND_MODIFIED:
                    return new ArrayList(info.TestNames);
                default:
                    throw new Exception("Recently failed tests mode: " + info.Mode + " is not supported");
            }
        }

        public bool RunClass(string name)
        {
            bool result = RunClassInternal(name);
            LOG.DebugFormat("Requested-->{0}. " + (result ? "Accepted" : "Rejected"), name);
            return result;
        }

        private bool RunClassInternal(string name)
        {
            if (myTestList.Contains(name))
            {
                // Accepted names are recorded so that ForAllOtherTests can pass them on.
                myRunnedTests.Add(name);
                return true;
            }
            return false;
        }

        public bool IsEmpty
        {
            get { return myTestList.IsEmpty; }
        }

        /// <summary>
        /// Intended to be called after the selected pass, since it receives the names recorded so
        /// far.
        /// </summary>
        public ITestOrderingStrategy ForAllOtherTests()
        {
            return new ForAllOtherOrderingStrategy(myRunnedTests);
        }
    }

    [Serializable]
    public abstract class TestOrderingInfo : EternalMarshalByRef
    {
        protected const string RUN_RISK_GROUP_TESTS_FIRST_PARAM = "synelio.tests.runRiskGroupTestsFirst";

        protected const string RECENTLY_FAILED_VALUE = "recentlyFailed";
        protected const string NEW_AND_MODIFIED_VALUE = "newAndModified";

        protected const string RECENTLY_FAILED_TESTS_PARAM = "synelio.tests.recentlyFailedTests";
        /// <summary>
        /// Names in the recently-failed parameter are separated by newlines.
        /// </summary>
        protected const string RECENTLY_FAILED_TESTS_SEPARATOR = "\n";

        protected const string RECENTLY_FAILED_TESTS_FILE_PARAM = "synelio.tests.recentlyFailedTests.file";

        public abstract RiskGroupMode Mode { get; }

        public abstract string[] TestNames { get; }

        /// <summary>
        /// Example: mode RECENTLY_FAILED with names A and B gives "TestInfo:RECENTLY_FAILED:A, B,
        /// ", including the trailing separator.
        /// </summary>
        public override string ToString()
        {
            var builder = new StringBuilder();
            builder.Append("TestInfo:").Append(Mode).Append(":");
            foreach (string name in TestNames)
            {
                builder.Append(name).Append(", ");
            }
            return builder.ToString();
        }
    }
}
