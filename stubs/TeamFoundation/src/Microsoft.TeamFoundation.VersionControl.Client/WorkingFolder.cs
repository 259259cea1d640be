// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System.IO;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A mapping of a server folder to a local folder of a workspace.
  /// </summary>
  public class WorkingFolder
  {
    public WorkingFolder(string serverItem, string localItem)
    {
      ServerItem = serverItem;
      LocalItem = Path.GetFullPath(localItem);
    }

    public string ServerItem { get; private set; }

    public string LocalItem { get; private set; }

    public WorkingFolderType Type
    {
      get { return WorkingFolderType.Map; }
    }
  }
}
