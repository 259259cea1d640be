using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

using JetBrains.Annotations;

namespace JetBrains.Util.Graphs
{
  public static class BiparititeGraphAlgorithms
  {
    [NotNull]
    public static IEnumerable<Pair<T1, T2>> MaximalMatching<T1, T2>([NotNull] this IBipartiteGraph<T1, T2> graph)
    {
      var matches = new JetHashSet<Pair<T1, T2>>();

      // Maps every vertex to its current partner, or to ourNilVertex while unmatched; second-part
      // vertices are keyed as Tuple<T2> wrappers so they never collide with first-part keys, even
      // when T1 and T2 are the same type.
      var localPairs = new Dictionary<object, object>();
      // BFS layer number per first-part vertex plus the nil sentinel, rebuilt on each phase.
      var localDistance = new Dictionary<object, int>();
      
      foreach (T1 vertice in graph.FirstPartVertices)
        localPairs[vertice] = ourNilVertex;
      foreach (T2 vertice in graph.SecondPartVertices)
        localPairs[System.Tuple.Create(vertice)] = ourNilVertex;

      // Each phase augments along shortest paths. Example: single edge a–x; BFS gives a distance 0
      // and nil distance 1, then DFS(a) reaches nil through (x) and records a↔(x).
      while (BFS(graph, localPairs, localDistance))
      {
        foreach (T1 vertice in graph.FirstPartVertices)
          if (localPairs[vertice] == ourNilVertex)
            DFS(graph, localPairs, localDistance, vertice);
      }

      // Build the result.
      foreach (var pair in localPairs)
      {
        // A matched pair is stored under both keys, so both directions are checked; the Contains
        // test keeps only keys that really are first-part vertices.
        if (pair.Key is T1 && pair.Value is System.Tuple<T2> && graph.FirstPartVertices.Contains((T1) pair.Key))
          matches.Add(new Pair<T1, T2>((T1) pair.Key, ((System.Tuple<T2>) pair.Value).Item1));
        
        if (pair.Key is System.Tuple<T2> && pair.Value is T1 && graph.FirstPartVertices.Contains((T1) pair.Value))
          matches.Add(new Pair<T1, T2>((T1) pair.Value, ((System.Tuple<T2>) pair.Key).Item1));
      }

      return matches;
    }

    private static bool BFS<T1, T2>(
      [NotNull] IBipartiteGraph<T1, T2> graph, [NotNull] Dictionary<object, object> pairs, 
      [NotNull] Dictionary<object, int> distance)
    {
      var q = new Queue<object>();
      foreach (T1 vertice1 in graph.FirstPartVertices)
      {
        if (pairs[vertice1] == ourNilVertex)
        {
          distance[vertice1] = 0;
          q.Enqueue(vertice1);
        }
        else
        {
          // Matched first-part vertices start unreached; only free ones seed layer 0.
          distance[vertice1] = int.MaxValue;
        }
      }

      // Nil gets a finite distance only when some edge leads to an unmatched second-part vertex,
      // which means an augmenting path exists.
      distance[ourNilVertex] = int.MaxValue;
      
      while (!CollectionUtil.IsEmpty(q))
      {
        object u = q.Dequeue();
        foreach (object v in GetConnectedVertices(graph, u))
        {
          // pairs[v] is the first-part vertex matched to v, or nil when v is free.
          if (distance[pairs[v]] == int.MaxValue)
          {
            distance[pairs[v]] = distance[u] + 1;
            q.Enqueue(pairs[v]);
          }
        }
      }

      return distance[ourNilVertex] != int.MaxValue;
    }

    private static bool DFS<T1, T2>(
      [NotNull] IBipartiteGraph<T1, T2> graph, [NotNull] Dictionary<object, object> pairs, 
      [NotNull] Dictionary<object, int> distance, object vertex)
    {
      if (vertex != ourNilVertex)
      {
        foreach (object v in GetConnectedVertices(graph, vertex))
        {
          // Follows only edges into the next BFS layer; reaching nil returns true at the bottom of
          // the recursion.
          if (distance[pairs[v]] == distance[vertex] + 1)
            if (DFS(graph, pairs, distance, pairs[v]))
            {
              // Flips the matching along the path as the recursion unwinds.
              pairs[v] = vertex;
              pairs[vertex] = v;
              return true;
            }
        }

        // Marks a dead end so later DFS calls in this phase skip it.
        distance[vertex] = int.MaxValue;
        return false;
      }
      
      return true;
    }

    [NotNull]
    private static IEnumerable<object> GetConnectedVertices<T1, T2>(
      [NotNull] IBipartiteGraph<T1, T2> graph, object vertex)
    {
      // The nil sentinel matches neither type test and so yields no neighbours, which lets BFS
      // dequeue it harmlessly.
      if (vertex is T1)
      {
        IEnumerable<T2> items = graph.ConnectedVertices((T1) vertex);
        if (items.Any())
          return items.Select(item => (object) System.Tuple.Create(item));
      }
      
      if (vertex is System.Tuple<T2>)
      {
        IEnumerable<T1> items = graph.ConnectedVertices(((System.Tuple<T2>) vertex).Item1);
        if (items.Any())
          return items.Cast<object>();
      }
      
      return EmptyList<object>.InstanceList;
    }

    private static readonly object ourNilVertex = new object();
  }
}
