/*
 * Visits a result tree depth-first and swaps each result's test for a TestLocalInfo snapshot,
 * handling each suite before its children, so the results carry only copied descriptors.
 */
using System.Reflection;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  /// <summary>
  /// Creates descriptor-only copy of test tree
  /// </summary>
  public class TestResultTreeDomainSafeMaker : ResultVisitor
  {
    private static void Patch(TestResult result)
    {
      ITest convertedTest = new TestLocalInfo(result.Test);
      // Writes the private "test" field of TestResult through reflection.
      FieldInfo versionField = typeof (TestResult).GetField("test", BindingFlags.Instance|BindingFlags.NonPublic);
      versionField.SetValue(result, convertedTest);
    }

    public void Visit(TestSuiteResult suiteResult)
    {
      Patch(suiteResult);

      foreach(TestResult result in suiteResult.Results)
      {
        result.Accept(this);
      }
    }

    public void Visit(TestCaseResult caseResult)
    {
      Patch(caseResult);
    }
  }
}
