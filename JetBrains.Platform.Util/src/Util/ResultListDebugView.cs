/*
 * Debugger display proxies that show a LocalList<T> or its ResultList as a flat array of items.
 */
using System.Diagnostics;

namespace JetBrains.Util
{
  internal class ResultListDebugView<T>
  {
    private readonly T[] myArray;

    public ResultListDebugView(LocalList<T>.ResultList result)
    {
      myArray = result.ToArray();
    }

    /// <summary>
    /// RootHidden lists the elements directly instead of under an Items node; this view copies them
    /// once at construction, while LocalListDebugView calls ToArray on each read.
    /// </summary>
    [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
    public T[] Items
    {
      get { return myArray;}
    }
  }

  internal class LocalListDebugView<T>
  {
      private readonly LocalList<T> myList;

      public LocalListDebugView(LocalList<T> set)
    {
      myList = set;
    }

    [DebuggerBrowsable(DebuggerBrowsableState.RootHidden)]
    public T[] Items
    {
      get
      {
          var list = myList;
          return list.ToArray();
      }
    }
  }
}
