using System.IO;
using JetBrains.Util;
using NUnit.Framework;

namespace JetBrains.Application.Test
{
  /// <summary>
  /// Base of the fixtures that run without an application shell. Test data lies under the assembly's test data folder
  /// (see <see cref="TestUtil.GetTestDataPathBase"/>) in <see cref="RelativeTestDataPath"/>; a test writes its output next to the gold file
  /// with a .tmp suffix and calls <see cref="Check(string,string)"/>.
  /// </summary>
  public abstract class BaseTestNoShell
  {
    protected virtual string RelativeTestDataPath
    {
      get { return ""; }
    }

    public FileSystemPath TestDataPath2
    {
      get { return TestUtil.GetTestDataPathBase(GetType().Assembly).Combine(RelativeTestDataPath); }
    }

    [SetUp]
    public virtual void SetUp()
    {
    }

    [TearDown]
    public virtual void TearDown()
    {
    }

    /// <summary>
    /// Runs the fixture's check for one test data file, named without the data folder.
    /// </summary>
    protected virtual void DoOneTest(string testName)
    {
    }

    protected FileSystemPath GetTestDataFilePath2(string fileName)
    {
      return TestDataPath2.Combine(fileName);
    }

    protected string GetTestDataFilePath(string fileName)
    {
      return GetTestDataFilePath2(fileName).FullPath;
    }

    /// <summary>
    /// Compares the output file (the gold file's path plus .tmp) with the gold file line by line and throws a
    /// <see cref="TestFailureException"/> at the first difference; a matching output file is deleted.
    /// </summary>
    protected void Check(string goldFileName, string failureDescription)
    {
      string goldPath = GetTestDataFilePath(goldFileName);
      TestUtil.CheckTempFileAgainstGoldFile(goldPath + ".tmp", goldPath, failureDescription, true, true);
    }

    /// <summary>
    /// Writes <paramref name="actual"/> as the output file of <paramref name="goldFileName"/> and checks it.
    /// </summary>
    protected void Check(string goldFileName, string actual, string failureDescription)
    {
      File.WriteAllText(GetTestDataFilePath(goldFileName) + ".tmp", actual);
      Check(goldFileName, failureDescription);
    }
  }
}
