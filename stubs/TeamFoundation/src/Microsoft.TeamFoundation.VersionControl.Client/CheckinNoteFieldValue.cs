// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  public class CheckinNoteFieldValue
  {
    public CheckinNoteFieldValue(string name, string value)
    {
      Name = name;
      Value = value;
    }

    public string Name { get; private set; }

    public string Value { get; private set; }
  }
}
