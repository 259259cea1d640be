// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  public enum WorkItemCheckinAction
  {
    None = 1,
    Resolve = 2,
    Associate = 3
  }
}
