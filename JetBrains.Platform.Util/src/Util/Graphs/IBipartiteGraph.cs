using System.Collections.Generic;

namespace JetBrains.Util.Graphs
{
  /// <summary>
  /// A graph with two parts of vertices, whose edges each join a vertex of one part to one of the other.
  /// </summary>
  public interface IBipartiteGraph<T1, T2>
  {
    IEnumerable<T1> FirstPartVertices { get; }
    IEnumerable<T2> SecondPartVertices { get; }
    IEnumerable<T2> ConnectedVertices(T1 vertice);
    IEnumerable<T1> ConnectedVertices(T2 vertice);
    bool IsEmpty();
  }
}
