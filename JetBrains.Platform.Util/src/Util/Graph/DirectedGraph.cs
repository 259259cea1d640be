/*
 * Stores a directed graph as two mirrored adjacency maps, one from each node to its targets and
 * one from each node to its sources, plus a set of every node ever named in an edge. AddDependency
 * updates all three. The removal methods change only the edge maps, so a node stays in Nodes after
 * it loses all its edges.
 */
using System;
using System.Collections.Generic;
namespace JetBrains.Util.Graph
{
  public class DirectedGraph<T> : IDirectedGraph<T>
  {
    private readonly OneToSetMap<T, T> myOutgoing;
    private readonly OneToSetMap<T, T> myIncoming;
    private readonly JetHashSet<T> myNodes;

    //_____________________________________________________________________________________
    /// <summary>
    /// Initializes a new instance of the <see cref="DirectedGraph&lt;T&gt;" /> class.
    /// </summary>
    public DirectedGraph()
    {
      myNodes = new JetHashSet<T>();
      myIncoming = new OneToSetMap<T, T>();
      myOutgoing = new OneToSetMap<T, T>();
    }

    //_____________________________________________________________________________________
    public void AddDependency(T from, T to)
    {
      // Both maps are updated together so Outgoing and Incoming always describe the same edges
      // from opposite ends.
      myOutgoing.Add(from, to);
      myIncoming.Add(to, from);
      myNodes.Add(from);
      myNodes.Add(to);
    }

    //_____________________________________________________________________________________
    public void RemoveDependency(T from, T to)
    {
      myOutgoing.Remove(from, to);
      myIncoming.Remove(to, from);
    }

    //_____________________________________________________________________________________
    public void RemoveAllIncoming(T node)
    {
      foreach (var incoming in Incoming(node))
      {
        // Only the outgoing side is edited inside the loop, so the incoming set being enumerated
        // stays unchanged until RemoveKey drops it whole.
        myOutgoing.Remove(incoming, node);
      }
      myIncoming.RemoveKey(node);
    }

    //_____________________________________________________________________________________
    public void RemoveAllIncoming(T node, Predicate<T> checkIncoming)
    {
      // Matches are collected first because RemoveDependency edits the very incoming set that this
      // loop enumerates.
      var toRemove = new List<T>();
      foreach (var incoming in Incoming(node))
      {
        if (checkIncoming(incoming))
        {
          toRemove.Add(incoming);
        }
      }
      toRemove.ForEach(incoming => RemoveDependency(incoming, node));
    }
    //_____________________________________________________________________________________
    public IEnumerable<T> Nodes
    {
      get { return myNodes; }
    }

    //_____________________________________________________________________________________
    public IEnumerable<T> Outgoing(T node)
    {
      return myOutgoing[node];
    }

    //_____________________________________________________________________________________
    public IEnumerable<T> Incoming(T node)
    {
      return myIncoming[node];
    }
  }
}
