// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System.Collections;
using System.Collections.Generic;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
  /// <summary>
  /// The work items a query found.
  /// </summary>
  public class WorkItemCollection : IEnumerable
  {
    private readonly List<WorkItem> myItems;

    internal WorkItemCollection(List<WorkItem> items)
    {
      myItems = items;
    }

    public IEnumerator GetEnumerator()
    {
      return myItems.GetEnumerator();
    }
  }
}
