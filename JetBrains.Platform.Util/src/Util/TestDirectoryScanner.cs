/*
 * NUnit checks for DirectoryScanner, built on a helper that creates a temporary directory tree,
 * scans it with include and exclude patterns and compares the relative paths found with an
 * expected string.
 */
using System.IO;
using System.Linq;
using NUnit.Framework;

namespace JetBrains.Util
{
  [TestFixture]
  public class TestDirectoryScanner
  {
    // ReSharper disable InconsistentNaming

    public static void AssertScannerResult(string[] fsDescription, string[] includePatterns, string[] excludePatterns, string expectedResult)
    {
      // Entries are "f:" for a file holding "text" or "d:" for a directory, relative to the
      // temporary root; a file's directory must be listed earlier, because WriteAllText does not
      // create folders.
      using (var tempDirectory = new TemporaryDirectoryCookie())
      {
        var rootPath = tempDirectory.Path;

        foreach (var description in fsDescription)
        {
          if (description.StartsWith("f:"))
          {
            File.WriteAllText(rootPath.Combine(description.Substring(2)).FullPath, "text");
          }
          else if (description.StartsWith("d:"))
          {
            Directory.CreateDirectory(rootPath.Combine(description.Substring(2)).FullPath);
          }
          else
          {
            Assert.Fail("Wrong fsDescription: " + description);
          }
        }

        var duck = new DirectoryScanner
                   {
                     IncludePatterns = includePatterns,
                     ExcludePatterns = excludePatterns
                   };

        var files = duck.FindFiles(rootPath, false);
        // Paths are made relative to the root, joined by spaces and given forward slashes, so
        // a\a.dll is reported as a/a.dll whatever the separator.
        var filesRelativePath = files.Select(x => x.RemovePrefix(rootPath).FullPath);
        var actualResult = filesRelativePath.AggregateString<string>(" ").Replace('\\', '/');
        Assert.AreEqual(expectedResult, actualResult);
      }
    }

    [Test]
    public void Smoke()
    {
      string[] fsDescription = new[]
                               {
                                 "d:a",
                                 "f:a/a.exe", "f:a/a.dll", "f:a/a.ca",
                               };
      string[] includePatterns = new[]
                                 {
                                   "**"
                                 };
      AssertScannerResult(fsDescription, includePatterns, new[] {"**/*.exe"}, @"a/a.ca a/a.dll");
    }

    [Test]
    public void AbsoluteIncludePath()
    {
      using (var tempDirectory = new TemporaryDirectoryCookie())
      {
        var rootPath = tempDirectory.Path;
        var filePath = rootPath.Combine("a.txt");

        File.WriteAllText(filePath.FullPath, "text");

        // An absolute path used as an include pattern must match exactly that one file, returned
        // as a path equal to the one written.
        var duck = new DirectoryScanner
                   {
                     IncludePatterns = new[] {filePath.FullPath},
                     ExcludePatterns = EmptyArray<string>.Instance,
                   };

        var files = duck.FindFiles(rootPath, false);

        Assert.AreEqual(1, files.Count);
        Assert.AreEqual(filePath, files[0]);
      }
    }
  }
}
