/*
 * Presents a reversed view of another graph without copying it: nodes are shared and Outgoing and
 * Incoming are swapped, so an edge a to b reads as b to a. Later changes to the wrapped graph show
 * through.
 */
using System.Collections.Generic;
using System.Runtime.InteropServices;
namespace JetBrains.Util.Graph
{
  [StructLayout(LayoutKind.Auto)]
  public struct TransposedGraph<T> : IDirectedGraph<T>
  {
    private readonly IDirectedGraph<T> myOriginal;

    //_____________________________________________________________________________________
    public TransposedGraph(IDirectedGraph<T> original)
    {
      myOriginal = original;
    }

    //_____________________________________________________________________________________
    public IEnumerable<T> Nodes
    {
      get { return myOriginal.Nodes; }
    }

    //_____________________________________________________________________________________
    public IEnumerable<T> Outgoing(T node)
    {
      // An edge into node in the original is an edge out of node here.
      return myOriginal.Incoming(node);
    }

    //_____________________________________________________________________________________
    public IEnumerable<T> Incoming(T node)
    {
      return myOriginal.Outgoing(node);
    }
  }
}
