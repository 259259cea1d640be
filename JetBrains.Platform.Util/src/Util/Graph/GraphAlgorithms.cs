using System;
using System.Collections.Generic;
using JetBrains.Util;
namespace JetBrains.Util.Graph
{
  public static class GraphAlgorithms
  {
    //_____________________________________________________________________________________
    public static void DoNothing<T>(T node)
    {}

    //_____________________________________________________________________________________
    /// <summary>
    /// Subroutine.
    /// </summary>  
    public delegate void DoBeforeProcessing<T>(T node);

    //_____________________________________________________________________________________
    /// <summary>
    /// Subroutine.
    /// </summary>
    public delegate void DoAfterProcessing<T>(T node);

    //_____________________________________________________________________________________
    public static void DepthFirstSearch<T>(this IDirectedGraph<T> graph, DoBeforeProcessing<T> preProcessing, DoAfterProcessing<T> postProcessing)
    {
      // Shared across all start nodes, so each node is visited once in total and a later root
      // never re-enters a tree already explored.
      var processed = new JetHashSet<T>();

      // this can be optimized, see "Introduction to algorithms" for details
      foreach (var node in graph.Nodes)
      {
        if (!processed.Contains(node))
        {
          // Every node reached from this root is marked inside the call, so the outer loop skips
          // it afterwards.
          DFS(graph, node, processed, preProcessing, postProcessing);
        }
      }
    }

    //_____________________________________________________________________________________
    public static void DFS<T>(IDirectedGraph<T> graph, T current, JetHashSet<T> processed, DoBeforeProcessing<T> preProcessing, DoAfterProcessing<T> postProcessing)
    {
      // Marked before recursing so a cycle back to this node stops here instead of recursing
      // forever.
      processed.Add(current);
      preProcessing(current);
      var outgoing = graph.Outgoing(current);
      foreach (var node in outgoing)
      {
        if (!processed.Contains(node))
        {
          DFS(graph, node, processed, preProcessing, postProcessing);
        }
      }
      // Runs only after every node reachable through unvisited edges has finished, which gives the
      // postorder the sort and components rely on.
      postProcessing(current);
    }

    //_____________________________________________________________________________________
    /// <summary>
    /// Returns nodes of the <paramref name="graph"/> in the a reverse postorder, i.e. L
    /// in the textbook algorithm "L <- Empty list that will contain sorted nodes"
    /// </summary>
    /// <typeparam name="T">Type of the node</typeparam>
    /// <param name="graph">The graph</param>
    /// <returns>Collection, A</returns>
    public static IEnumerable<T> TopologicalSortedOrder<T>(this IDirectedGraph<T> graph)
    {
      var toReturn = new List<T>();
      // Finished nodes are appended in postorder; for an edge a->b outside a cycle, b is finished
      // before a.
      graph.DepthFirstSearch(DoNothing, toReturn.Add);
      // Reversing the postorder puts a before b for every edge a->b when the graph has no cycles;
      // with cycles it is still the order the component step needs.
      return CollectionUtil.Reverse(toReturn);
    }

    //_____________________________________________________________________________________
    /// <returns>
    /// G <sup>T</sup>
    /// </returns>
    public static IDirectedGraph<T> Transpose<T>(this IDirectedGraph<T> graph)
    {
      return new TransposedGraph<T>(graph);
    }

    //_____________________________________________________________________________________
    /// <summary>
    /// Strongly-connected components graph of the given graph. Uses Kosaraju's algorithm.
    /// (Kosajaraju-Silva-Meir).
    /// </summary>
    /// <typeparam name="T">Type of the node</typeparam>
    /// <param name="graph">The graph</param>
    public static IDirectedGraph<ComplexNode<T>> StronglyConnectedComponentsGraph<T>(this IDirectedGraph<T> graph)
    {
      // 1. topologically sort G
      var transposed = graph.Transpose();

      var processed = new JetHashSet<T>();
      var compositeNodes = new JetHashSet<ComplexNode<T>>();

      // Roots are taken in reverse postorder of G, so each search over the transpose stays within
      // one strongly connected component.
      foreach (var node in graph.TopologicalSortedOrder())
      {
        if (!processed.Contains(node))
        {
          var subTree = new JetHashSet<T>();
          // The shared processed set stops this search at nodes already claimed by earlier
          // components, so each node lands in exactly one group.
          DFS(transposed, node, processed, v => subTree.Add(v),
              DoNothing);
          compositeNodes.Add(new ComplexNode<T>(subTree));
        }
      }
    
      // The grouped nodes are handed over together with the original graph.
      return new FactorizedGraph<T>(graph, compositeNodes);
    }
  }
}
