using JetBrains.Util;

namespace JetBrains.Application.Test
{
  /// <summary>
  /// Base of the fixtures that run without an application shell. Test data lies under the assembly's test data folder
  /// (see <see cref="TestUtil.GetTestDataPathBase"/>) in <see cref="RelativeTestDataPath"/>; a test writes its output next to the gold file
  /// with a .tmp suffix and calls <see cref="Check"/>.
  /// </summary>
  public abstract class BaseTestNoShell
  {
    protected virtual string RelativeTestDataPath
    {
      get { return ""; }
    }

    public FileSystemPath TestDataPath
    {
      get { return TestUtil.GetTestDataPathBase(GetType().Assembly).Combine(RelativeTestDataPath); }
    }

    protected string GetTestDataFilePath(string fileName)
    {
      return TestDataPath.Combine(fileName).FullPath;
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
  }
}
