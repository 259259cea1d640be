// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A check-in note a team project asks for (projects/&lt;project&gt;/project.xml: &lt;checkin-note name="..." required="true"/&gt;).
  /// </summary>
  public class CheckinNoteFieldDefinition
  {
    internal CheckinNoteFieldDefinition(string name, bool required)
    {
      Name = name;
      Required = required;
    }

    public string Name { get; private set; }

    public bool Required { get; private set; }
  }
}
