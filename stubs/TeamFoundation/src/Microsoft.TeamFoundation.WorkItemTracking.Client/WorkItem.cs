// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
  /// <summary>
  /// A work item: its fields by reference name (System.TeamProject, System.WorkItemType, System.Title, System.State),
  /// saved as workitems/&lt;id&gt;.xml; a new one gets the next free id on its first Save and starts in the state "Active".
  /// </summary>
  public class WorkItem
  {
    private readonly WorkItemStore myStore;
    private readonly Dictionary<string, string> myFields = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    private int myRevision;

    public WorkItem(WorkItemType type)
    {
      myStore = type.Project.Store;
      myFields["System.TeamProject"] = type.Project.Name;
      myFields["System.WorkItemType"] = type.Name;
      myFields["System.Title"] = "";
      myFields["System.State"] = "Active";
    }

    internal WorkItem(WorkItemStore store, XElement element)
    {
      myStore = store;
      Id = (int) element.Attribute("id");
      myRevision = (int) element.Attribute("rev");
      foreach (XElement field in element.Elements("field"))
        myFields[(string) field.Attribute("name")] = field.Value;
    }

    public int Id { get; private set; }

    public string Title
    {
      get { return myFields["System.Title"]; }
      set { myFields["System.Title"] = value; }
    }

    public string State
    {
      get { return myFields["System.State"]; }
      set { myFields["System.State"] = value; }
    }

    public WorkItemType Type
    {
      get { return new WorkItemType(new Project(myStore, myFields["System.TeamProject"]), myFields["System.WorkItemType"]); }
    }

    /// <summary>
    /// A field's value by reference name, as the query compares it; an unset field is empty.
    /// </summary>
    internal string this[string field]
    {
      get
      {
        if (field.Equals("System.Id", StringComparison.OrdinalIgnoreCase))
          return Id.ToString();
        string value;
        return myFields.TryGetValue(field, out value) ? value : "";
      }
    }

    public void Save()
    {
      string folder = myStore.Folder("workitems");
      if (Id == 0)
        Id = Directory.GetFiles(folder, "*.xml").Select(file => int.Parse(Path.GetFileNameWithoutExtension(file))).DefaultIfEmpty().Max() + 1;
      myRevision++;
      new XElement("workitem", new XAttribute("id", Id), new XAttribute("rev", myRevision),
                   myFields.Select(field => new XElement("field", new XAttribute("name", field.Key), field.Value)))
        .Save(Path.Combine(folder, Id + ".xml"));
    }
  }
}
