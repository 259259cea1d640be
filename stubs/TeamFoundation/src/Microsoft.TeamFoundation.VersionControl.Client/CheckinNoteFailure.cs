// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  public class CheckinNoteFailure
  {
    internal CheckinNoteFailure(string message)
    {
      Message = message;
    }

    public string Message { get; private set; }
  }
}
