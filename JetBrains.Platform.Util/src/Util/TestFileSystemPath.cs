/*
 * Checks FileSystemPath file queries against a real temporary directory. Each test creates a
 * TemporaryDirectoryCookie and either writes an empty file or names a missing one. It then asserts
 * ExistsFile, ExistsDirectory or FileModificationTimeUtc, and the cookie is disposed when its
 * using block ends.
 */
namespace JetBrains.Util
{
  using System;
  using System.IO;
  using NUnit.Framework;
  using JetBrains.Application.Test;

  [TestFixture]
  public class TestFileSystemPath : BaseTestNoShell
  {
    protected override string RelativeTestDataPath
    {
      get { return "."; }
    }

    [Test]
    public void FileModificationTimeSmoke()
    {
      using (var tmpDir = new TemporaryDirectoryCookie())
      {
        var fileName = tmpDir.Path.Combine("testfile");
        File.WriteAllText(fileName.FullPath, "");
        var modificationTime = fileName.FileModificationTimeUtc;
        // Five seconds of slack separate writing the file from reading the clock, so file-time
        // resolution or a slow disk does not fail the test.
        Assert.IsTrue(DateTime.UtcNow - modificationTime <= TimeSpan.FromSeconds(5));
      }
    }

    [Test]
    public void ExistsFile()
    {
      using (var tmpDir = new TemporaryDirectoryCookie())
      {
        var fileName = tmpDir.Path.Combine("testfile");
        File.WriteAllText(fileName.FullPath, "");
        Assert.IsTrue(fileName.ExistsFile);
        // The directory itself must report false, so ExistsFile tells files from directories
        // rather than testing mere existence.
        Assert.IsFalse(tmpDir.Path.ExistsFile);
        Assert.IsFalse(tmpDir.Path.Combine("non-existent").ExistsFile);
      }
    }

    [Test]
    public void ExistsDirectory()
    {
      using (var tmpDir = new TemporaryDirectoryCookie())
      {
        var fileName = tmpDir.Path.Combine("testfile");
        File.WriteAllText(fileName.FullPath, "");
        Assert.IsFalse(fileName.ExistsDirectory);
        Assert.IsTrue(tmpDir.Path.ExistsDirectory);
        Assert.IsFalse(tmpDir.Path.Combine("non-existent").ExistsDirectory);
      }
    }

    [Test]
    public void FileModificationTimeThrows()
    {
      using (var tmpDir = new TemporaryDirectoryCookie())
      {
        var fileName = tmpDir.Path.Combine("non-existent");
        // The test passes only when reading the time throws FileNotFoundException. Any other
        // exception fails it, and a normal return reaches Assert.Fail.
        try
        {
          var modificationTime = fileName.FileModificationTimeUtc;
          Assert.Fail("FileModificationTime should fail on non-existent files");
        }
        catch (FileNotFoundException)
        {
        }
      }
    }
  }
}
