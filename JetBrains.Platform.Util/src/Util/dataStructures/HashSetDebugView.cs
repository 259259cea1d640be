/*
 * Debugger type proxy that shows a set's elements as a flat array: Items copies them with ToArray,
 * and RootHidden shows them directly under the set.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using JetBrains.Util.DataStructures;

namespace JetBrains.Util.DataStructures
{
  internal class HashSetDebugView<T>
  {
    private readonly JetHashSet<T> myHashSet;

    public HashSetDebugView(JetHashSet<T> set)
    {
      if (set == null)
        throw new ArgumentNullException("set");

      myHashSet = set;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
    public T[] Items
    {
      get { return myHashSet.ToArray(); }
    }
  }
}
