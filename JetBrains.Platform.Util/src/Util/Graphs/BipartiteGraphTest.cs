/*
 * Exercises BipartiteGraph.MaximalMatching on small integer graphs. Each test adds edges from a
 * left vertex to a right vertex and runs the matching. It then asserts the number of returned
 * pairs and, through CheckEdge, that specific pairs are present.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using NUnit.Framework;

namespace JetBrains.Util.Graphs
{
  [TestFixture]
  public class BipartiteGraphTest
  {
    [Test]
    public void TestMaximalMatching01()
    {
      var graph = new BipartiteGraph<int, int>();
      graph.AddEdge(0, 1);
      // Right vertex 3 is wanted by both 2 and 4, so the matching must send 2 to 5 to let 4 take 3
      // and reach size 3.
      graph.AddEdge(2, 3);
      graph.AddEdge(2, 5);
      graph.AddEdge(4, 3);

      IEnumerable<Pair<int, int>> result = graph.MaximalMatching();
      Assert.AreEqual(3, result.Count());
      CheckEdge(result, 0, 1);
      CheckEdge(result, 2, 5);
      CheckEdge(result, 4, 3);
    }

    [Test]
    public void TestMaximalMatching02()
    {
      var graph = new BipartiteGraph<int, int>();
      // The extra edge 2-1 competes with 0-1 for right vertex 1. The expected result still keeps
      // 0-1 and 2-5, so the size stays 3.
      graph.AddEdge(2, 1);
      graph.AddEdge(0, 1);
      graph.AddEdge(2, 3);
      graph.AddEdge(2, 5);
      graph.AddEdge(4, 3);

      IEnumerable<Pair<int, int>> result = graph.MaximalMatching();
      Assert.AreEqual(3, result.Count());
      CheckEdge(result, 0, 1);
      CheckEdge(result, 2, 5);
      CheckEdge(result, 4, 3);
    }

    [Test]
    public void TestMaximalMatchingSameVertexInBothParts()
    {
      var graph = new BipartiteGraph<int, int>();
      // 1 is a vertex of both parts: 0-1 and 1-2 are both in the maximum matching.
      graph.AddEdge(0, 1);
      graph.AddEdge(1, 2);

      IEnumerable<Pair<int, int>> result = graph.MaximalMatching();
      Assert.AreEqual(2, result.Count());
      CheckEdge(result, 0, 1);
      CheckEdge(result, 1, 2);
    }


    /// <summary>
    /// Contains compares against a newly built Pair, so the check passes only if Pair compares both
    /// members by value.
    /// </summary>
    private static void CheckEdge<T1, T2>(IEnumerable<Pair<T1, T2>> result, T1 from, T2 to)
    {
      Assert.That(result.Contains(new Pair<T1, T2>(from, to)), "Edge {0}:{1} not found", from, to);
    }
  }
}
