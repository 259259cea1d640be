// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System.Linq;
using Microsoft.TeamFoundation.VersionControl.Common;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A server or local path and how far below it a query reaches.
  /// </summary>
  public class ItemSpec
  {
    public ItemSpec(string item, RecursionType recursionType)
    {
      Item = item;
      RecursionType = recursionType;
    }

    public ItemSpec(PendingChange pendingChange) : this(pendingChange.ServerItem, RecursionType.None)
    {
    }

    public string Item { get; private set; }

    public RecursionType RecursionType { get; private set; }

    public static ItemSpec[] FromStrings(string[] items, RecursionType recursion)
    {
      return items.Select(item => new ItemSpec(item, recursion)).ToArray();
    }

    public static ItemSpec[] FromPendingChanges(PendingChange[] pendingChanges)
    {
      return pendingChanges.Select(change => new ItemSpec(change)).ToArray();
    }

    /// <summary>
    /// Whether the server item is reached; a local path is taken to the server through the workspace's mappings.
    /// </summary>
    internal bool Covers(string serverItem, Workspace workspace)
    {
      string item = VersionControlPath.IsServerItem(Item) ? Item : workspace.GetServerItemForLocalItem(Item);
      if (item == null || serverItem == null)
        return false;
      switch (RecursionType)
      {
        case RecursionType.None:
          return VersionControlPath.Equals(serverItem, item);
        case RecursionType.OneLevel:
          return VersionControlPath.Equals(serverItem, item) || VersionControlPath.Equals(VersionControlPath.GetFolderName(serverItem), item);
        default:
          return VersionControlPath.IsSubItem(serverItem, item);
      }
    }

    /// <summary>
    /// Null specs reach everything; a change is reached by its server item or, for a rename, by its source.
    /// </summary>
    internal static bool Covers(ItemSpec[] specs, PendingChange change, Workspace workspace)
    {
      return specs == null || specs.Any(spec => spec.Covers(change.ServerItem, workspace) || spec.Covers(change.SourceServerItem, workspace));
    }
  }
}
