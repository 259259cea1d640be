// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  public enum ItemType
  {
    Any,
    Folder,
    File
  }
}
