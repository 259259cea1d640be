/*
 * Gives a debugger view of a JetHashSet that shows its elements as one flat array and rejects a
 * null set.
 */
using System.Diagnostics;

namespace System.Collections.Generic
{
  internal class HashSetDebugView<T>
  {
    private readonly JetHashSet<T> myHashSet;
    public HashSetDebugView(JetHashSet<T> set)
    {
      if (set == null)
      {
        throw new ArgumentNullException("set");
      }
      myHashSet = set;
    }

    /// <summary>
    /// RootHidden makes the debugger list the array elements directly, with no Items node above
    /// them.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
    public T[] Items
    {
      get
      {
        return myHashSet.ToArray();
      }
    }
  }
}
