/*
 * Adapts an ordering strategy to NUnit's filter interface. A fixture passes only if the strategy
 * accepts its full name, and every other node passes, so Match and Pass always agree. IsEmpty
 * mirrors the strategy's own value.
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
