// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;
using System.Xml.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// Pending changes stored on the server under a name and owner, with what a check-in of them would carry. Kept in a
  /// folder of its own, shelvesets/&lt;owner&gt;/&lt;name&gt;/: shelveset.xml and the shelved contents.
  /// </summary>
  public class Shelveset
  {
    public Shelveset(VersionControlServer sourceControl, string name, string owner)
    {
      Name = name;
      OwnerName = owner;
    }

    internal Shelveset(VersionControlServer sourceControl, XElement data) : this(sourceControl, (string) data.Attribute("name"), (string) data.Attribute("owner"))
    {
      Comment = (string) data.Attribute("comment");
      PolicyOverrideComment = (string) data.Attribute("policy-override");
      CheckinNote = CheckinNote.FromXml(data);
      WorkItemInfo = WorkItemCheckinInfo.FromXml(data, (WorkItemStore) sourceControl.TeamFoundationServer.GetService(typeof (WorkItemStore)));
    }

    public string Name { get; private set; }

    public string OwnerName { get; private set; }

    public string Comment { get; set; }

    public CheckinNote CheckinNote { get; set; }

    public WorkItemCheckinInfo[] WorkItemInfo { get; set; }

    public string PolicyOverrideComment { get; set; }

    internal XElement ToXml()
    {
      return new XElement("shelveset", new XAttribute("name", Name), new XAttribute("owner", OwnerName), new XAttribute("date", DateTime.Now),
                          new XAttribute("comment", Comment ?? ""), PolicyOverrideComment == null ? null : new XAttribute("policy-override", PolicyOverrideComment),
                          CheckinNote.ToXml(CheckinNote), WorkItemCheckinInfo.ToXml(WorkItemInfo));
    }
  }
}
