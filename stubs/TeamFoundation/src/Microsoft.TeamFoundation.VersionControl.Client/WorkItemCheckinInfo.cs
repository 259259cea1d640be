// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System.Collections.Generic;
using System.Linq;
using System.Xml.Linq;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace Microsoft.TeamFoundation.VersionControl.Client
{
  /// <summary>
  /// A work item given with a check-in and what the check-in does to it: Associate records it with the changeset,
  /// Resolve also sets its state to "Resolved"; None leaves it out. Kept as &lt;workitem id="..." action="..."/&gt;.
  /// </summary>
  public class WorkItemCheckinInfo
  {
    public WorkItemCheckinInfo(WorkItem workItem, WorkItemCheckinAction checkinAction)
    {
      WorkItem = workItem;
      CheckinAction = checkinAction;
    }

    public WorkItem WorkItem { get; private set; }

    public WorkItemCheckinAction CheckinAction { get; private set; }

    internal static IEnumerable<XElement> ToXml(WorkItemCheckinInfo[] infos)
    {
      return (infos ?? new WorkItemCheckinInfo[0]).Where(info => info.CheckinAction != WorkItemCheckinAction.None)
        .Select(info => new XElement("workitem", new XAttribute("id", info.WorkItem.Id), new XAttribute("action", info.CheckinAction)));
    }

    internal static WorkItemCheckinInfo[] FromXml(XElement parent, WorkItemStore store)
    {
      return parent.Elements("workitem").Select(item => new WorkItemCheckinInfo(store.GetWorkItem((int) item.Attribute("id")),
        (WorkItemCheckinAction) System.Enum.Parse(typeof (WorkItemCheckinAction), (string) item.Attribute("action")))).ToArray();
    }
  }
}
