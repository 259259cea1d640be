using System.Collections.Generic;
using System.IO;
using JetBrains.Util;
using Xunit;

namespace Platform.Tests
{
  public class CollectionsTests
  {
    [Fact]
    public void HashSetOperationsWithAnotherHashSetKeepTheCommonItems()
    {
      var set = new JetHashSet<int>(new[] {1, 2, 3, 4});
      var other = new JetHashSet<int>(new[] {2, 4, 6});

      set.IntersectWith(other);

      Assert.Equal(new[] {2, 4}, set.ToArray());
      Assert.True(set.IsSubsetOf(other));
      Assert.False(other.IsSubsetOf(set));
    }

    [Fact]
    public void APathIsKeptInCanonicalForm()
    {
      var sep = Path.DirectorySeparatorChar;
      var path = new FileSystemPath("a/./b//../c" + sep);

      Assert.Equal("a" + sep + "c", path.FullPath);
      Assert.Equal("a" + sep + "c.txt", path.ChangeExtension("txt").FullPath);
    }
  }
}
