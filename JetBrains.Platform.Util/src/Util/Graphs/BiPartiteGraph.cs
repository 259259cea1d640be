/*
 * Stores an undirected bipartite graph whose two vertex sets have different types. Each edge is
 * recorded twice, once in a map from first-part vertices to their neighbour sets and once in the
 * reverse map, so neighbours can be looked up directly from either side. Every mutator therefore
 * updates both maps together. Vertices enter their sets only through AddEdge, and RemoveEdge drops
 * a vertex from its set once it has no edges left.
 */
using System.Collections.Generic;
using System.Linq;

using JetBrains.Annotations;

namespace JetBrains.Util.Graphs
{
  public class BipartiteGraph<T1, T2> : IBipartiteGraph<T1, T2>
  {
    private readonly JetHashSet<T1> myFirstPartVertices;
    private readonly JetHashSet<T2> mySecondPartVertices;
    
    private readonly OneToSetMap<T1, T2> myEdges1;
    private readonly OneToSetMap<T2, T1> myEdges2;

    public BipartiteGraph()
    {
      myFirstPartVertices = new JetHashSet<T1>();
      mySecondPartVertices = new JetHashSet<T2>();

      myEdges1 = new OneToSetMap<T1, T2>();
      myEdges2 = new OneToSetMap<T2, T1>();
    }

    public void AddEdge(T1 from, T2 to)
    {
      myFirstPartVertices.Add(from);
      mySecondPartVertices.Add(to);
      
      myEdges1.Add(from, to);
      myEdges2.Add(to, from);
    }

    public void RemoveEdge(T1 from, T2 to)
    {
      myEdges1.Remove(from, to);
      myEdges2.Remove(to, from);

      // A vertex leaves its set when its key is gone or its neighbour set is empty; both cases are
      // checked.
      if (!myEdges1.ContainsKey(from) || CollectionUtil.IsEmpty(myEdges1[from]))
        myFirstPartVertices.Remove(from);
      
      if (!myEdges2.ContainsKey(to) || CollectionUtil.IsEmpty(myEdges2[to]))
        mySecondPartVertices.Remove(to);
    }

    /// <summary>
    /// Removes this vertex from every neighbour's reverse set before dropping its own entry. The
    /// neighbours stay in the second-part set even if they are left without edges.
    /// </summary>
    public void RemoveVertice(T1 vertice)
    {
      myFirstPartVertices.Remove(vertice);

      foreach (T2 vertice2 in myEdges1[vertice])
        myEdges2.Remove(vertice2, vertice);
      
      myEdges1.RemoveKey(vertice);
    }

    public void RemoveVertice(T2 vertice)
    {
      mySecondPartVertices.Remove(vertice);

      foreach (T1 vertice1 in myEdges2[vertice])
        myEdges1.Remove(vertice1, vertice);
      
      myEdges2.RemoveKey(vertice);
    }

    #region Implementation of IBipartiteGraph

    [NotNull]
    public IEnumerable<T1> FirstPartVertices
    {
      get { return myFirstPartVertices; }
    }

    [NotNull]
    public IEnumerable<T2> SecondPartVertices
    {
      get { return mySecondPartVertices; }
    }

    [NotNull]
    public IEnumerable<T2> ConnectedVertices(T1 vertice)
    {
      // Unknown vertices get a shared empty list instead of an indexer lookup.
      if (!myEdges1.ContainsKey(vertice))
        return EmptyList<T2>.InstanceList;
      
      return myEdges1[vertice];
    }

    [NotNull]
    public IEnumerable<T1> ConnectedVertices(T2 vertice)
    {
      if (!myEdges2.ContainsKey(vertice))
        return EmptyList<T1>.InstanceList;
      
      return myEdges2[vertice];
    }

    #endregion

    /// <summary>
    /// Emptiness is judged by the first-part vertex set alone.
    /// </summary>
    public bool IsEmpty()
    {
      return CollectionUtil.IsEmpty(myFirstPartVertices);
    }
  }
}
