// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A team project (the server folder $/&lt;name&gt;). Its settings are in the server's projects/&lt;name&gt;/project.xml:
  /// &lt;project&gt;&lt;checkin-note name="Code Reviewer" required="true"/&gt;&lt;policy&gt;comment&lt;/policy&gt;&lt;/project&gt;;
  /// the policies are "comment" (a check-in needs a comment) and "work-items" (it needs an associated work item).
  /// </summary>
  public class TeamProject
  {
    private readonly VersionControlServer myServer;

    internal TeamProject(VersionControlServer server, string name)
    {
      myServer = server;
      Name = name;
    }

    public string Name { get; private set; }

    private XElement Settings
    {
      get
      {
        string file = Path.Combine(myServer.Folder(Path.Combine("projects", Name)), "project.xml");
        return File.Exists(file) ? XElement.Load(file) : new XElement("project");
      }
    }

    public CheckinNoteFieldDefinition[] GetCheckinNoteFields()
    {
      return Settings.Elements("checkin-note").Select(note => new CheckinNoteFieldDefinition((string) note.Attribute("name"), (bool?) note.Attribute("required") ?? false)).ToArray();
    }

    internal string[] Policies
    {
      get { return Settings.Elements("policy").Select(policy => policy.Value.Trim()).ToArray(); }
    }
  }
}
