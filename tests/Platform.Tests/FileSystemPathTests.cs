/*
 * Exercises FileSystemPath on real folders: making, listing, reading and deleting a temporary
 * tree, and finding the common parent of two folders under the temp drive's root.
 */
using System.IO;
using JetBrains.Util;
using Xunit;

namespace Platform.Tests
{
  public class FileSystemPathTests
  {
    [Fact]
    public void AFolderTreeIsMadeListedReadAndDeletedThroughFileSystemPath()
    {
      var root = FileSystemDefinition.CreateTemporaryDirectory(null, "fsp");
      var file = root.Combine("x.txt");

      var sub = root.Combine("a").Combine("b").CreateDirectory();
      file.WriteAllText("hello");

      Assert.True(sub.ExistsDirectory);
      Assert.True(file.ExistsFile);
      // "*.TXT" still matches x.txt; the child listings are not recursive, so only a, and not a/b,
      // counts as a child directory.
      Assert.Equal(new[] {file}, root.GetChildFiles("*.TXT"));
      Assert.Equal(new[] {root.Combine("a")}, root.GetChildDirectories());
      Assert.Equal("hello", file.ReadAllText());
      Assert.Throws<FileNotFoundException>(() => root.Combine("y.txt").ReadAllText());

      // Deleting the root removes the whole tree, including the file and the nested folders.
      root.Delete();
      Assert.Equal(FileSystemPath.Existence.Missing, root.Exists);
    }

    [Fact]
    public void TwoFoldersUnderTheRootHaveTheRootAsTheirDeepestCommonParent()
    {
      var root = new FileSystemPath(Path.GetPathRoot(Path.GetTempPath()));

      Assert.True(root.IsPrefixOf(root.Combine("a")));
      Assert.Equal(root, FileSystemPath.GetDeepestCommonParent(root.Combine("a"), root.Combine("b")));
    }
  }
}
