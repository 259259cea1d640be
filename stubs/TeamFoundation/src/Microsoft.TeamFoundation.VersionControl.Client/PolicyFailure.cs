// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A check-in policy of the team project that the check-in does not meet.
  /// </summary>
  public class PolicyFailure
  {
    internal PolicyFailure(string message)
    {
      Message = message;
    }

    public string Message { get; private set; }
  }
}
