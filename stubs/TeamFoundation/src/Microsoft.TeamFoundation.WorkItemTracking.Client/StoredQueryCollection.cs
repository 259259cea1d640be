// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System.Collections;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
  public class StoredQueryCollection : IEnumerable
  {
    private readonly Project myProject;

    internal StoredQueryCollection(Project project)
    {
      myProject = project;
    }

    private string Folder
    {
      get { return myProject.Store.Folder(Path.Combine("projects", myProject.Name, "queries")); }
    }

    public void Add(StoredQuery query)
    {
      XElement element = query.Save(myProject);
      // Writes a local file; the library's collection sends the query to its server instead.
      element.Save(Path.Combine(Folder, query.QueryGuid + ".xml"));
    }

    public IEnumerator GetEnumerator()
    {
      return Directory.GetFiles(Folder, "*.xml").Select(file => new StoredQuery(myProject, XElement.Load(file))).OrderBy(query => query.Name).GetEnumerator();
    }
  }
}
