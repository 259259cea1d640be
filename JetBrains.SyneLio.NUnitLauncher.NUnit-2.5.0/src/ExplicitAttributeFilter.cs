/*
 * An NUnit test filter that asks ExplicitCheckHelper whether a suite's fixture type or a test
 * method's MethodInfo may run; Pass and Match give the same answer.
 */
using System;
using NUnit.Core;
using NUnit.Core.Filters;

namespace JetBrains.SyneLio.NUnitLauncher {
	[Serializable]
	public class ExplicitAttributeFilter : ITestFilter {
		public bool Pass(ITest test) {
			return CheckExplicit(test);
		}

		public bool Match(ITest test) {
			return CheckExplicit(test);
		}

		/// <summary>
		/// Null tests, suites without a fixture type, and tests that are neither suites nor methods
		/// all pass by default.
		/// </summary>
		private static bool CheckExplicit(ITest test) {
			if (test != null) {
				NUnit.Core.TestSuite suite = test as NUnit.Core.TestSuite;
				if (suite != null) {
					Type type = suite.FixtureType;
					if (type != null)
						return ExplicitCheckHelper.CheckType(type);
				} else {
					NUnit.Core.TestMethod method = test as NUnit.Core.TestMethod;
					if (method != null)
						return ExplicitCheckHelper.CheckMethodInfo(method.Method);
				}
			}
			return true;
		}

		/// <summary>
		/// The filter never reports itself as empty.
		/// </summary>
		public bool IsEmpty {
			get { return false; }
		}
	}
}
