/*
 * NUnit filter that applies the ordering strategy only at fixture level. Fixtures pass when
 * RunClass accepts their full name. Every other test, suites and cases alike, passes, so a case is
 * dropped only through its fixture. Match and Pass give the same answer.
 */
using System;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
	[Serializable]
	public class StrategyFilter : ITestFilter
	{
		private readonly ITestOrderingStrategy myStrategy;

		public StrategyFilter(ITestOrderingStrategy strategy)
		{
			myStrategy = strategy;
		}

		#region ITestFilter Members

		/// <summary>
		/// Mirrors the strategy, and NUnitRunner only builds this filter when the strategy is not
		/// empty.
		/// </summary>
		public bool IsEmpty
		{
			get { return myStrategy.IsEmpty; }
		}

		public bool Match(ITest test)
		{
			return MatchName(test);
		}

		public bool Pass(ITest test)
		{
			return MatchName(test);
		}

		private bool MatchName(ITest test)
		{
			if (test is TestFixture)
				return myStrategy.RunClass(test.TestName.FullName);
			return true;
		}

		#endregion
	}
}
