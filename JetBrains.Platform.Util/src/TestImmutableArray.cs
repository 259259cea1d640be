/*
 * NUnit checks for ImmutableArray built from arguments, collections and lazy sequences:
 * membership, count, emptiness, indexing, IndexOf and value equality, including nested arrays.
 * Contents are compared as text through AssertContent, so each construction test comes down to one
 * string comparison.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using JetBrains.dataStructures;
using JetBrains.Util;
using NUnit.Framework;

namespace JetBrains
{
  [TestFixture]
  public class TestImmutableArray
  {
    /// <summary>
    /// Joins the items with ";" using each item's StringBuilder.Append overload, so {1, 2} gives
    /// "1;2" and an empty array gives "".
    /// </summary>
    static void AssertContent<T>(string expected, IEnumerable<T> array)
    {
      Assert.AreEqual(expected, array.AggregateString<T>(";", (sb, x) => sb.Append(x)));
    }

    [Test]
    public void Contains()
    {
      Assert.IsTrue(ImmutableArray.FromArguments(1, 2).Contains(1));
      Assert.IsFalse(ImmutableArray.FromArguments(1, 2).Contains(3));
      Assert.IsFalse(ImmutableArray<int>.Empty.Contains(3));
    }

    [Test]
    public void Count()
    {
      Assert.AreEqual(1, ImmutableArray.FromArguments(1).Count);
      Assert.AreEqual(2, ImmutableArray.FromArguments(1, 2).Count);
      Assert.AreEqual(0, ImmutableArray.FromArguments<int>().Count);
    }

    [Test]
    public void CreateFromArguments()
    {
      AssertContent("", ImmutableArray.FromArguments<string>());
      AssertContent("a", ImmutableArray.FromArguments("a"));
      AssertContent("a;b", ImmutableArray.FromArguments("a", "b"));
    }

    [Test]
    public void CreateFromArray()
    {
      // Casting to ICollection<int> picks the collection overload of Create instead of the
      // enumerable one used below; an empty input must give an empty array.
      AssertContent("", ImmutableArray.Create((ICollection<int>)EmptyArray<int>.Instance));
      AssertContent("1", ImmutableArray.Create((ICollection<int>)new int[] { 1 }));
      AssertContent("1;2", ImmutableArray.Create((ICollection<int>)new int[] { 1, 2 }));
    }

    [Test]
    public void CreateFromEnumerable()
    {
      // Skip(1) yields a lazy sequence, so Create has to enumerate it: {1, 2, 3} without its first
      // element gives "2;3".
      AssertContent("2;3", ImmutableArray.Create(new int[] { 1, 2, 3 }.Skip(1)));
    }

    [Test]
    public void Empty()
    {
      Assert.AreEqual(false, ImmutableArray.FromArguments(1).IsEmpty);
      Assert.AreEqual(true, ImmutableArray.FromArguments<int>().IsEmpty);
    }

    [Test]
    public void EmptyArray()
    {
      Assert.IsTrue(ImmutableArray<int>.Empty.IsEmpty);
    }

    [Test]
    public void Equals()
    {
      Assert.IsTrue(ImmutableArray<string>.Empty.Equals(ImmutableArray<string>.Empty));
      // Casting to object calls Equals(object), so arrays of different element types are compared
      // and must not be equal, even when both are empty.
      Assert.IsFalse(((object)ImmutableArray<string>.Empty).Equals(ImmutableArray<int>.Empty));

      var array1 = ImmutableArray.FromArguments(1, 2);
      Assert.IsTrue(array1.Equals(ImmutableArray.FromArguments(1, 2)));

      var array2 = ImmutableArray.FromArguments(1, 2);
      Assert.IsFalse(array2.Equals(ImmutableArray.FromArguments(1, 3)));

      var nested1 = ImmutableArray.FromArguments(
        ImmutableArray.FromArguments(1, 2),
        ImmutableArray.FromArguments(1, 2)
      );
      // Equality is by value and goes into the elements, so two separately built arrays of arrays
      // with the same contents compare equal.
      Assert.IsTrue(nested1.Equals(
        ImmutableArray.FromArguments(
        ImmutableArray.FromArguments(1, 2),
        ImmutableArray.FromArguments(1, 2)
      )));
    }

    [Test]
    public void Indexer()
    {
      Assert.AreEqual(2, ImmutableArray.FromArguments(1, 2)[1]);
    }

    [Test]
    public void IndexOf()
    {
      Assert.AreEqual(-1, ImmutableArray.FromArguments(1, 2).IndexOf(5));
      Assert.AreEqual(0, ImmutableArray.FromArguments(1, 2).IndexOf(1));
      Assert.AreEqual(1, ImmutableArray.FromArguments(1, 2).IndexOf(2));
    }
  }
}
