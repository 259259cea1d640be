// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// An item found by VersionControlServer.GetExtendedItems; callers only count them.
  /// </summary>
  public class ExtendedItem
  {
    internal ExtendedItem()
    {
    }
  }
}
