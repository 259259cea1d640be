// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
  /// <summary>
  /// A team project of the work item store (the folder projects/&lt;name&gt; of the server).
  /// </summary>
  public class Project
  {
    internal Project(WorkItemStore store, string name)
    {
      Store = store;
      Name = name;
    }

    public string Name { get; private set; }

    public WorkItemStore Store { get; private set; }

    public WorkItemTypeCollection WorkItemTypes
    {
      get { return new WorkItemTypeCollection(this); }
    }

    public StoredQueryCollection StoredQueries
    {
      get { return new StoredQueryCollection(this); }
    }
  }
}
