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
    public void ABidirectionalMapFindsBothWaysAfterGrowingAndRemovingAndRefusesADuplicateKey()
    {
      var map = new BidirectionalMap<int, string>();
      for (var i = 0; i < 1000; i++)
        map.Add(i, "v" + i);
      for (var i = 0; i < 1000; i += 2)
        map.RemoveLeft(i);

      Assert.Equal(500, map.Count);
      Assert.Equal("v999", map.GetRightByLeft(999));
      Assert.Equal(501, map.GetLeftByRight("v501"));
      Assert.False(map.ContainsRight("v500"));
      Assert.Throws<System.ArgumentException>(() => map.Add(1, "other"));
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
