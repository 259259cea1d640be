// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A pending change made against an older version of an item than the server's latest one.
  /// </summary>
  public class Conflict
  {
    internal Conflict(string serverItem)
    {
      ServerItem = serverItem;
    }

    internal string ServerItem { get; private set; }

    public Resolution Resolution { get; set; }
  }
}
