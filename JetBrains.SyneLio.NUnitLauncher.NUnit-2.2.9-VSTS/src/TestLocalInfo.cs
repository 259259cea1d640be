/*
 * Snapshot of an NUnit test's descriptive data, which TestResultTreeDomainSafeMaker attaches to
 * each result in place of the test. The constructor copies the scalar properties, builds a
 * TestLocalInfo for each child recursively, and counts the test cases once. After that, property
 * reads return only the stored values, and setters change only the snapshot.
 */
using System.Collections;
using NUnit.Core;

namespace JetBrains.SyneLio.NUnitLauncher
{
  /// <summary>
  /// We can't access test properties per domain, only it's type and name.
  /// We have accessed test properties in TestResultTreeDomainSafeMaker,
  /// therefore we have process them in plugin domain
  /// </summary>
  public class TestLocalInfo : ITest
  {
    readonly int myAssemblyKey;
    readonly IList myCategories;
    string myDescription;
    readonly string myFullName;
    string myIgnoreReason;
    bool myIsExplicit;
    readonly bool myIsFixture;
    readonly bool myIsSuite;
    readonly bool myIsTestCase;
    readonly string myName;
    bool myShouldRun;
    readonly ArrayList myTests;
    readonly string myUniqueName;
    /// <summary>
    /// Counted at construction, so CountTestCases returns the same number even if the snapshot's
    /// Tests list is changed later.
    /// </summary>
    readonly int myTestCasesCount;

    /// <summary>
    /// Reads every property of test right away; test must be non-null, and every entry of its Tests
    /// must be an ITest.
    /// </summary>
    public TestLocalInfo(ITest test)
    {
      myAssemblyKey = test.AssemblyKey;
      myCategories = test.Categories;
      myDescription = test.Description;
      myFullName = test.FullName;
      myIgnoreReason = test.IgnoreReason;
      myIsExplicit = test.IsExplicit;
      myIsFixture = test.IsFixture;
      myIsSuite = test.IsSuite;
      myIsTestCase = test.IsTestCase;
      myName = test.Name;
      myShouldRun = test.ShouldRun;
      myTests = new ArrayList();
      // A null Tests collection leaves the snapshot with an empty list, so Tests is never null
      // here.
      if (test.Tests != null)
      {
        foreach (ITest childTest in test.Tests)
        {
          // The recursion mirrors the whole subtree; each child becomes its own snapshot with its
          // own children.
          myTests.Add( new TestLocalInfo(childTest) );
        }
      }
      myUniqueName = test.UniqueName;

      myTestCasesCount = test.CountTestCases();
    }

    #region Implementation of ITest

    public int AssemblyKey
    {
      get
      {
        return myAssemblyKey;
      }
    }

    public IList Categories
    {
      get
      {
        return myCategories;
      }
    }

    public int CountTestCases()
    {
      return myTestCasesCount;
    }

    public string Description
    {
      get
      {
        return myDescription;
      }
      set
      {
        myDescription = value;
      }
    }

    public string FullName
    {
      get
      {
        return myFullName;
      }
    }

    public bool HasCategory(string name)
    {
      return true;
    }

    public bool HasCategory(IList names)
    {
      return true;
    }

    public string IgnoreReason
    {
      get
      {
        return myIgnoreReason;
      }
      set
      {
        myIgnoreReason = value;
      }
    }

    public bool IsExplicit
    {
      get
      {
        return myIsExplicit;
      }
      set
      {
        myIsExplicit = value;
      }
    }

    public bool IsFixture
    {
      get
      {
        return myIsFixture;
      }
    }

    public bool IsSuite
    {
      get
      {
        return myIsSuite;
      }
    }

    public bool IsTestCase
    {
      get
      {
        return myIsTestCase;
      }
    }

    public string Name
    {
      get
      {
        return myName;
      }
    }

    public bool ShouldRun
    {
      get
      {
        return myShouldRun;
      }
      set
      {
        myShouldRun = value;
      }
    }

    /// <summary>
    /// Returns the internal list itself, so callers that add or remove entries change this
    /// snapshot's children.
    /// </summary>
    public ArrayList Tests
    {
      get
      {
        return myTests;
      }
    }

    public string UniqueName
    {
      get
      {
        return myUniqueName;
      }
    }
    #endregion
  }
}
