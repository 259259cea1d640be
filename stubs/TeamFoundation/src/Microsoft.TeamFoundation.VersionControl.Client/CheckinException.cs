// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A check-in refused: its conflicts, or notes and policies it does not meet (then without conflicts).
  /// </summary>
  public class CheckinException : TeamFoundationServerException
  {
    internal CheckinException(string message, CheckinConflict[] conflicts) : base(message)
    {
      Conflicts = conflicts;
    }

    public CheckinConflict[] Conflicts { get; private set; }
  }
}
