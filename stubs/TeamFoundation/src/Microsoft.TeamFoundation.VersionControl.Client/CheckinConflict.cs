// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A change that cannot be checked in as it is: the server's item changed or went since the workspace got it.
  /// </summary>
  public class CheckinConflict
  {
    internal CheckinConflict(string serverItem, string message)
    {
      ServerItem = serverItem;
      Message = message;
    }

    public string ServerItem { get; private set; }

    public string Message { get; private set; }
  }
}
