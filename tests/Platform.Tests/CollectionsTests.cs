/*
 * Each test builds one of the platform's collections or a path, drives it through a short series
 * of changes and checks the result with xUnit assertions. The tests share no state and can run in
 * any order.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using JetBrains.DataStructures;
using JetBrains.Util;
using JetBrains.Util.DataStructures;
using JetBrains.Util.dataStructures;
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

      // Intersecting {1,2,3,4} with {2,4,6} leaves {2,4}. That is a subset of the other set, but
      // not the reverse, because 6 is only in the other set.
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
      // Removing the even left keys 0, 2, …, 998 leaves the 500 odd pairs. So v999 and v501 remain
      // and v500 is gone from both directions.
      for (var i = 0; i < 1000; i += 2)
        map.RemoveLeft(i);

      Assert.Equal(500, map.Count);
      Assert.Equal("v999", map.GetRightByLeft(999));
      Assert.Equal(501, map.GetLeftByRight("v501"));
      Assert.False(map.ContainsRight("v500"));
      // Left key 1 is still mapped, so adding it again is refused with ArgumentException.
      Assert.Throws<System.ArgumentException>(() => map.Add(1, "other"));
    }

    [Fact]
    public void ACyclicBufferWrittenUpToItsFreeSpaceAfterARead()
    {
      var buffer = new CyclicBuffer();
      var data = Enumerable.Range(0, 256).Select(i => (byte) i).ToArray();
      // Trace: 200 bytes (0..199) are written and the first 100 are read, leaving 100..199.
      // Writing 0..155 then appends after them, so the buffer holds 256 bytes in that order.
      buffer.Input.Write(data, 0, 200);
      buffer.Output.Read(new byte[100], 0, 100);
      buffer.Input.Write(data, 0, 156);

      Assert.Equal(data.Skip(100).Take(100).Concat(data.Take(156)).ToArray(), buffer.ToArray());
    }

    [Fact]
    public void AnAlphanumericComparerOrdersDigitRunsLongerThanAnIntByValue()
    {
      var comparer = new AlphanumericComparer();
      // These digit runs are 14 digits long, too many for an int, yet they must still compare by
      // value, so …307 sorts before …308.
      Assert.True(comparer.Compare("build20240517140307.log", "build20240517140308.log") < 0);
      // By value, 99999999999 exceeds 100, so the first string sorts after the second.
      Assert.True(comparer.Compare("file99999999999", "file100") > 0);
    }

    [Fact]
    public void CompactedCollectionsKeepTheirItems()
    {
      var list = new ChunkList<int>(Enumerable.Range(0, 5000));
      // Removing 100..4999 from 0..4999 leaves 0..99. After Compact, Add(100) appends, which gives
      // 0..100.
      list.RemoveRange(new HashSet<int>(Enumerable.Range(100, 4900)));
      list.Compact();
      list.Add(100);
      Assert.Equal(Enumerable.Range(0, 101).ToArray(), list.ToArray());

      var map = new OneToListMultimap<string, int>();
      map.AddValueRange("k", Enumerable.Range(0, 512));
      map.Compact();
      Assert.Equal(Enumerable.Range(0, 512).ToArray(), map["k"].ToArray());

      // Bits 5 and 6 are set and then unset, so nothing stays set and the cardinality after
      // Compactify is 0. The using block disposes the array.
      using (var bits = ConciseBitArray.CreateEmpty())
      {
        bits.Set(5);
        bits.Set(6);
        bits.Unset(5);
        bits.Unset(6);
        bits.Compactify();
        Assert.Equal(0, bits.Cardinality());
      }
    }

    [Fact]
    public void RemovingAnotherValueKeepsTheSingleValueOfAKey()
    {
      var map = new CompactOneToListMap<string, string>();
      map.AddValue("k", "a");
      // "b" is not among the values of "k", so the removal leaves the single value "a".
      map.RemoveValue("k", "b");
      Assert.Equal(new[] {"a"}, map["k"].ToArray());
    }

    [Fact]
    public void APathIsKeptInCanonicalForm()
    {
      var sep = Path.DirectorySeparatorChar;
      // "." is dropped, the doubled separator collapses, "b/.." cancels out and the trailing
      // separator goes, which leaves a/c.
      var path = new FileSystemPath("a/./b//../c" + sep);

      Assert.Equal("a" + sep + "c", path.FullPath);
      Assert.Equal("a" + sep + "c.txt", path.ChangeExtension("txt").FullPath);
    }
  }
}
