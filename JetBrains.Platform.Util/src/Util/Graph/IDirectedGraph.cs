using System.Collections.Generic;

namespace JetBrains.Util.Graph
{
  /// <summary>
  /// A graph whose edges can be walked both ways from a node.
  /// </summary>
  public interface IDirectedGraph<T>
  {
    IEnumerable<T> Nodes { get; }
    IEnumerable<T> Outgoing(T node);
    IEnumerable<T> Incoming(T node);
  }
}
