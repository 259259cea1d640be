/*
 * Helpers for NUnit tests: file attribute and timestamp changes, comparison of produced output
 * with gold files, lookup of an assembly's test data directory, and int array equality. Gold-file
 * checks report a mismatch as a TestFailureException whose details are supplied as delegates,
 * either thrown or returned, and delete the produced file only when it matches. The test data
 * directory is found by walking up from the assembly's location until a configured or default
 * relative folder exists, and each result is cached per assembly in a static dictionary.
 * TestWildcard pins the expected results of Wildcard pattern matching.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using JetBrains.Annotations;
using NUnit.Framework;

namespace JetBrains.Util
{
  public static class TestUtil
  {
    public const int FILE_SYSTEM_NOTIFICATION_TIMEOUT = 100; // 100ms
    /// <summary>
    /// Relative folder searched for when the assembly has no TestDataPathBaseAttribute or its
    /// folder is not found above the assembly.
    /// </summary>
    private const string DEFAULT_TEST_DATA_PATH = @"test\data";

    /// <summary>
    /// A directory argument is not itself changed; its entries are recursed into, so files at any
    /// depth become read-only. A path that is neither an existing directory nor an existing file
    /// makes File.GetAttributes throw.
    /// </summary>
    public static void MakeReadOnly(params string[] paths)
    {
      foreach (var path in paths)
        if (Directory.Exists(path))
        {
          var directory = path;
          foreach (var file in Directory.GetFileSystemEntries(directory))
            MakeReadOnly(file);
        }
        else
          File.SetAttributes(path, File.GetAttributes(path) | FileAttributes.ReadOnly);
    }

    /// <summary>
    /// Clears ReadOnly before touching the timestamp so files locked by MakeReadOnly can be
    /// updated, then moves the last write time one second forward so timestamp-based change checks
    /// see the file as modified.
    /// </summary>
    public static void TouchFile([NotNull] string path)
    {
      File.SetAttributes(path, File.GetAttributes(path) & ~FileAttributes.ReadOnly);
      File.SetLastWriteTime(path, File.GetLastWriteTime(path).AddSeconds(1.0));
    }

    public static void TouchFile(FileSystemPath path)
    {
      // Goes through the explicit string conversion of FileSystemPath.
      TestUtil.TouchFile((string) path);
    }

    /// <summary>
    ///   Checks the contents of <paramref name="testResultPath"/> agianst <paramref name="goldTestResultPath"/>.
    /// </summary>
    /// <param name="testResultPath">The result of the test execution. This file is removed on success.</param>
    /// <param name="goldTestResultPath">The expected test result. Belongs to the repository.</param>
    /// <param name="failureDescription">Description of the failure.</param>
    /// <param name="caseSensitive">Whether comparison is case-sensitive.</param>
    /// <param name="throwOnError">Throws <see cref="TestFailureException" /> if mismatch occurs.</param>
    /// <returns><see cref="TestFailureException" /> containing details of the file mismatch.</returns>
    [CanBeNull]
    public static TestFailureException CheckTempFileAgainstGoldFile([NotNull] string testResultPath, [NotNull] string goldTestResultPath, [NotNull] string failureDescription, 
      bool caseSensitive, bool throwOnError)
    {
      // The paths are wrapped only to put full paths and the shared directory into the failure
      // data.
      FileSystemPath pathTest = new FileSystemPath(testResultPath);
      FileSystemPath pathGold = new FileSystemPath(goldTestResultPath);
      try
      {
        // Case-insensitive mode ignores letter case ordinally, with no culture rules.
        StringComparison comparison = caseSensitive ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase;
        // ReadLine strips line terminators, so CRLF and LF files compare equal, and a final
        // newline makes no difference because both readers return null at the end.
        using (StreamReader testReader = new StreamReader(testResultPath))
          using (StreamReader goldReader = new StreamReader(goldTestResultPath))
          {
            // Zero-based index of the pair being compared; reported as line + 1.
            int line = 0;
            while (true)
            {
              string tString = testReader.ReadLine();
              string gString = goldReader.ReadLine();
              if (tString == null && gString == null)
                break; // both EOF

              TestFailureException failure = null;
              // Only one reader ending first means the line counts differ; which one ended picks
              // the message and the single line that can be shown.
              if (tString == null)
                failure = new TestFailureException("The test output is shorter than the gold file.").AddData("GoldLine", () => gString);
              else if (gString == null)
                failure = new TestFailureException("The test output is longer than the gold file.").AddData("TestLine", () => tString);
              else if (String.Compare(tString, gString, comparison) != 0)
                failure = new TestFailureException("The test output differs from the gold file.").AddData("TestLine", () => tString).AddData("GoldLine", () => gString);

              if (failure != null)
              {
                // Example: a mismatch on the third line leaves line at 2 and reports LineNumber 3.
                // The delegates capture line, which no longer changes because the method leaves
                // right after.
                failure.AddData("LineNumber", () => line + 1);
                failure.AddData("TestFile", () => pathTest.FullPath).AddData("GoldFile", () => pathGold.FullPath);
                // if test and gold files are in same directory, append this direcory as data:
                if (pathTest.Directory == pathGold.Directory)
                  failure.AddData("Directory", () => pathTest.Directory.FullPath);
                // The same exception is either thrown or returned, so callers passing throwOnError
                // false must check for a non-null result.
                if (throwOnError)
                  throw failure;
                return failure;
              }

              // Advanced only after a matching pair, so line always names the pair under
              // comparison.
              line++;
            }
          }

        // success
        File.Delete(testResultPath);
        // Reached only when every line matched; on any failure the test output file is kept on
        // disk for inspection.
        return null;
      }
      catch (FileNotFoundException fex)
      {
        // A missing test or gold file, from either StreamReader constructor, becomes a failure
        // naming the missing file, reported the same way as a mismatch.
        TestFailureException failure = new TestFailureException(string.Format("Missing “{0}” file. Cannot check the test output against the gold file.", fex.FileName))
          .AddData("TestFile", () => pathTest.FullPath).AddData("GoldFile", () => pathGold.FullPath);
        if (throwOnError)
          throw failure;
        return failure;
      }
    }

    /// <summary>
    ///   Checks the contents of <paramref name="text"/> agianst <paramref name="goldFilePath"/>.
    /// </summary>
    /// <param name="text">The result of the test execution.</param>
    /// <param name="goldFilePath">The expected test result. Belongs to the repository.</param>
    /// <param name="failureDescription">Description of the failure.</param>
    public static void CheckTextAgainstGoldFile([NotNull] string text, [NotNull] string goldFilePath, [NotNull] string failureDescription)
    {
      string text2;
      using (StreamReader reader = new StreamReader(goldFilePath))
        text2 = reader.ReadToEnd();
      // Unlike the line-based check, this compares the whole text ordinally, so line endings and a
      // trailing newline count as differences.
      if (!text2.Equals(text))
      {
        // On mismatch the actual text is written beside the gold file with a .tmp suffix,
        // replacing any earlier one, so it can be inspected or copied over the gold file before
        // Assert fails with the description.
        using (StreamWriter writer = new StreamWriter(goldFilePath + ".tmp"))
          writer.Write(text);
        Assert.AreEqual(text2, text, failureDescription);
      }
    }

    /// <summary>
    /// Searches upward from the directory of the assembly's CodeBase for the given relative folder;
    /// arguments are checked explicitly as well as annotated.
    /// </summary>
    [NotNull]
    private static FileSystemPath GetTestDataPathBase([NotNull] Assembly testFixtureAssembly, [NotNull] string relativePathFromBin)
    {
      if (testFixtureAssembly == null) throw new ArgumentNullException("testFixtureAssembly");
      if (relativePathFromBin == null) throw new ArgumentNullException("relativePathFromBin");
      // CodeBase is a URI string. When its directory part still starts with the file scheme, that
      // scheme plus the two following characters are removed; Uri.UriSchemeFile is "file", so six
      // characters are dropped.
      string dir = Path.GetDirectoryName(testFixtureAssembly.CodeBase);
      if (dir.StartsWith(Uri.UriSchemeFile))
        dir = dir.Substring(Uri.UriSchemeFile.Length+2);
      return FetchBaseTestDataPath(new FileSystemPath(dir), relativePathFromBin);
    }

    /// <summary>
    /// Resolved base paths keyed by assembly, Empty results included, shared by all callers and
    /// filled on first lookup.
    /// </summary>
    private static readonly Dictionary<Assembly, FileSystemPath> ourAssemblyToTestDataPathBaseMap = new Dictionary<Assembly, FileSystemPath>();
    
    [NotNull]
    private static FileSystemPath FetchBaseTestDataPath([NotNull] FileSystemPath directory, [NotNull] string relativePathFromBin)
    {
      if (directory == null) throw new ArgumentNullException("directory");
      // Example: from C:\src\bin\Debug with test\data it tries C:\src\bin\Debug\test\data, then
      // C:\src\bin\test\data, then C:\src\test\data and so on, returning the first existing one,
      // or Empty once the parent path is empty.
      FileSystemPath test = directory.Combine(relativePathFromBin);
      if (test.ExistsDirectory)
        return test;

      FileSystemPath parent = directory.Directory;
      return parent.IsEmpty ? FileSystemPath.Empty : FetchBaseTestDataPath(parent, relativePathFromBin);
    }

    /// <summary>
    /// Never returns null: gives the base path, or Empty when neither the attribute folder nor
    /// test\data exists above the assembly.
    /// </summary>
    [NotNull]
    public static FileSystemPath GetTestDataPathBase([NotNull] Assembly assembly)
    {
      if (assembly == null) throw new ArgumentNullException("assembly");
      // A null lookup result means the assembly has not been resolved yet; a cached Empty is
      // returned as it is, without searching again.
      FileSystemPath result = ourAssemblyToTestDataPathBaseMap.TryGetValue(assembly);
      if (result == null)
      {
        // Only the first TestDataPathBaseAttribute found is used.
        object[] customAttributes = assembly.GetCustomAttributes(typeof(TestDataPathBaseAttribute), false);
        if (customAttributes.Length > 0)
        {
          string testdataPath = ((TestDataPathBaseAttribute) customAttributes[0]).TestDataPath;
          result = GetTestDataPathBase(assembly, testdataPath);
        }
        // Also reached when the attribute's folder was not found, so the default folder is tried
        // as a second chance.
        if (FileSystemPathEx.IsNullOrEmpty(result))
          result = GetTestDataPathBase(assembly, DEFAULT_TEST_DATA_PATH);
        ourAssemblyToTestDataPathBaseMap[assembly] = result;
      }
      return result ?? FileSystemPath.Empty;
    }

    public static void AssertAreEqual(int[] array1, int[] array2)
    {
      // Lengths are compared first so the loop never indexes past the end of array2; the message
      // names the first differing index.
      Assert.AreEqual(array1.Length, array2.Length, "Array length mismatch.");
      
      for (int i = 0; i < array1.Length; i++)
      {
        int item1 = array1[i];
        int item2 = array2[i];
        Assert.AreEqual(item1, item2, string.Format("Array item #{0} mismatch.", i));
      }
    }
  }

  /// <summary>
  /// Expected Wildcard rules: the pattern must cover the whole input, * matches any run including
  /// an empty one, and ? matches exactly one character.
  /// </summary>
  [TestFixture]
  public class TestWildcard
  {
    [Test]
    public void Tests()
    {
      Assert.IsFalse(new Wildcard("abcd").IsMatch("a"));

      // hello.csc fails because .cs must end the input.
      Assert.IsFalse(new Wildcard("*.cs").IsMatch("hello.csc"));

      Assert.IsTrue(new Wildcard("").IsMatch(""));
      // An empty pattern matches only the empty string.
      Assert.IsFalse(new Wildcard("").IsMatch("asdsad"));

      Assert.IsTrue(new Wildcard("*.cs").IsMatch("hello.cs"));
      Assert.IsTrue(new Wildcard("h*.cs").IsMatch("hello.cs"));
      Assert.IsFalse(new Wildcard("a*.cs").IsMatch("hello.cs"));
      Assert.IsTrue(new Wildcard("*.cs*").IsMatch("hello.cs"));
      Assert.IsTrue(new Wildcard("*.cs").IsMatch(".cs"));
      Assert.IsFalse(new Wildcard("*.cs").IsMatch("hello.s"));
      // The final literal c must match the last character, so the stars have to skip past the
      // earlier a and c characters.
      Assert.IsTrue(new Wildcard("*a*c").IsMatch("1221abcccac"));

      Assert.IsTrue(new Wildcard("a").IsMatch("a"));

      Assert.IsTrue(new Wildcard("?").IsMatch("z"));

      // ? needs one character even between stars, so the empty input fails.
      Assert.IsFalse(new Wildcard("*?*").IsMatch(""));
      Assert.IsTrue(new Wildcard("*?*").IsMatch("k"));
      Assert.IsTrue(new Wildcard("*?**").IsMatch("k"));
      Assert.IsTrue(new Wildcard("*?*").IsMatch("111k"));
      Assert.IsTrue(new Wildcard("*?*").IsMatch("11k22"));
      Assert.IsTrue(new Wildcard("*?*m*").IsMatch("11mk22"));
      // Two ? before m need two characters, but 1mk22 has only one before m.
      Assert.IsFalse(new Wildcard("*??*m*").IsMatch("1mk22"));

      // The word matching occurs twice; the pattern succeeds because its trailing literal must end
      // the input rather than stop at the first occurrence, and the second pattern fails because
      // the input has no 2 at the end.
      Assert.IsTrue(new Wildcard("*non-greedy character*matching").IsMatch("non-greedy character matching compared to greedy character matching"));
      Assert.IsFalse(new Wildcard("*non-greedy character*matching2").IsMatch("non-greedy character matching compared to greedy character matching"));
    }
  }
}
