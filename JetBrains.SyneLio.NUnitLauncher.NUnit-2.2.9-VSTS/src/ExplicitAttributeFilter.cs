/*
 * Lets each node pass or not according to its explicit marking, leaving the decision to
 * ExplicitCheckHelper. Suites with a fixture type are checked by that type, and TestMethod nodes
 * by the MethodInfo read through reflection. Every other node passes.
 */
using System;
using System.Reflection;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public class ExplicitAttributeFilter : IFilter
	{
    private readonly FieldInfo myFieldInfo;
    
    public ExplicitAttributeFilter()
    {
      // Looked up once here; if NUnit's TestMethod has no such field, myFieldInfo stays null and
      // method-level checks are skipped.
      myFieldInfo = typeof(TestMethod).GetField("method", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
    }

    private bool CheckExplicit(Test test)
    {
      if (test is TestSuite)
      {
        TestSuite suite = (TestSuite) test;
        var fixtureType = suite.FixtureType;
        if (fixtureType != null) 
          return ExplicitCheckHelper.CheckType(fixtureType);
      }
      
      if (null == myFieldInfo)
        return true;

      if (!(test is TestMethod))
        return true;

      try
      {
        MethodInfo methodInfo = myFieldInfo.GetValue(test) as MethodInfo;
        return ExplicitCheckHelper.CheckMethodInfo(methodInfo);
      } catch (Exception e)
      {
        // Any failure while reading the field or checking the method is written to the console,
        // and the test is allowed to pass.
        Console.Out.WriteLine("Error fetching Explicit attribute. " + e.Message);
        Console.Out.WriteLine(e);
      }
      return true;
    }

    public bool Pass(TestSuite suite)
    {
      return CheckExplicit(suite);
    }

    public bool Pass(TestCase test)
    {
      return CheckExplicit(test);
    }

      #region Implementation of IFilter

    public bool Exclude
    {
      get
      {
        return false;
      }
    }

    #endregion
  }
}
