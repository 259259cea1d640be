// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
  /// <summary>
  /// A saved work item query of a team project, kept as projects/&lt;project&gt;/queries/&lt;guid&gt;.xml.
  /// </summary>
  public class StoredQuery
  {
    private readonly QueryScope myScope;
    private readonly string myDescription;

    public StoredQuery(QueryScope queryScope, string name, string queryText, string description)
    {
      myScope = queryScope;
      Name = name;
      QueryText = queryText;
      myDescription = description;
    }

    internal StoredQuery(Project project, XElement element)
      : this((QueryScope) Enum.Parse(typeof (QueryScope), (string) element.Attribute("scope")), (string) element.Attribute("name"),
             (string) element.Element("text"), (string) element.Element("description"))
    {
      Project = project;
      QueryGuid = (Guid) element.Attribute("guid");
    }

    public Guid QueryGuid { get; private set; }

    public string Name { get; private set; }

    public string QueryText { get; private set; }

    public Project Project { get; private set; }

    internal XElement Save(Project project)
    {
      Project = project;
      QueryGuid = Guid.NewGuid();
      return new XElement("query", new XAttribute("guid", QueryGuid), new XAttribute("name", Name), new XAttribute("scope", myScope),
                          new XElement("text", QueryText), new XElement("description", myDescription ?? ""));
    }
  }
}
