// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
  public class WorkItemType
  {
    internal WorkItemType(Project project, string name)
    {
      Project = project;
      Name = name;
    }

    public string Name { get; private set; }

    public Project Project { get; private set; }
  }
}
