/*
 * Answers NUnit filter queries by handing a suite's fixture type, or a test method's method info,
 * to ExplicitCheckHelper and returning its verdict.
 */
using System;
using NUnit.Core;


namespace JetBrains.SyneLio.NUnitLauncher
{
  /// <summary>
  /// Filter used to exclude tests
  /// </summary>
  [Serializable]
  public class ExplicitAttributeFilter : ITestFilter
  {
    public bool Pass(ITest test)
    {
      return CheckExplicit(test);  
    }

    public bool Match(ITest test)
    {
      return CheckExplicit(test);
    }

    private static bool CheckExplicit(ITest test)
    {
      if (test != null)
      {
        TestSuite suite = test as TestSuite;
        if (suite != null)
        {
          Type type = suite.FixtureType;
          if (type != null)
          {
            return ExplicitCheckHelper.CheckType(type);
          }
        }

        TestMethod method = test as TestMethod;
        if (method != null)
        {
          return ExplicitCheckHelper.CheckMethodInfo(method.Method);
        }     
      }

      // Reached for null tests and for tests that match neither check, so these pass.
      return true;
    }

    public bool IsEmpty
    {
      get { return false; }
    }
  }
}
