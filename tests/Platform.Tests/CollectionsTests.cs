using System.Collections.Generic;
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
  }
}
