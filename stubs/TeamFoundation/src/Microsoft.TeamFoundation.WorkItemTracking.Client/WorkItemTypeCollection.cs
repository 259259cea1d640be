// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
  /// <summary>
  /// The stand-in's projects take work items of any type name ("Task", "Bug"...).
  /// </summary>
  public class WorkItemTypeCollection
  {
    private readonly Project myProject;

    internal WorkItemTypeCollection(Project project)
    {
      myProject = project;
    }

    public WorkItemType this[string typeName]
    {
      get { return new WorkItemType(myProject, typeName); }
    }
  }
}
