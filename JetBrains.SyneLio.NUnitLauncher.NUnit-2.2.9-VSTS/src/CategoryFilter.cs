/*
 * Selects tests by category lists: a test passes when it or an ancestor has an included category
 * (or there are no includes) and neither it nor any ancestor has an excluded one. A suite also
 * passes when any child it asks to apply this filter passes.
 */
using System;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  [Serializable]
  public class CategoryFilter : IFilter
  {
    private static readonly string[] EMPTY = new string[0];
    readonly string[] myInclude;
    readonly string[] myExclude;

    public CategoryFilter(string[] include, string[] exclude)
    {
      // Null lists become the shared empty array, so the later Length checks never meet null.
      myInclude = include == null ? EMPTY : include;
      myExclude = exclude == null ? EMPTY : exclude;
    }

    public bool IsExceludeOnlyFilter
    {
      get
      {
        return myInclude.Length == 0;
      }
    }

    public bool Pass(TestSuite suite)
    {
      if (Pass((Test)suite))
        return true;

      foreach (Test test in suite.Tests)
      {
        if (test.Filter(this))
          return true;
      }

      return false;
    }

    public bool Pass(TestCase test)
    {
      return Pass((Test)test);
    }

    private bool Pass(Test test)
    {
      bool include = myInclude.Length == 0 || CheckCategories(test, myInclude);
      bool exclude = myExclude.Length > 0 && CheckCategories(test, myExclude);
      return include && !exclude;
    }

    public bool Exclude
    {
      get
      {
        return false;
      }
    }

    /// <summary>
    /// Walks up the Parent chain, so a category on a fixture counts for all its tests; for example,
    /// with exclude ["Slow"], a test inside a fixture tagged Slow is excluded.
    /// </summary>
    static private bool CheckCategories(Test test, string[] categories)
    {
      if (test == null)
        return true;

      if (test.HasCategory(categories))
        return true;

      return test.Parent != null && CheckCategories(test.Parent, categories);
    }
  }
}
