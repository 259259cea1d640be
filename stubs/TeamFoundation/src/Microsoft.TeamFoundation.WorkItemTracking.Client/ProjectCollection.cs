// Stand-in for the Team Foundation client library, written from the calls of the add-in's TFS support (001).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace Microsoft.TeamFoundation.WorkItemTracking.Client
{
  public class ProjectCollection : IEnumerable
  {
    private readonly List<Project> myProjects;

    internal ProjectCollection(IEnumerable<Project> projects)
    {
      myProjects = projects.ToList();
    }

    public Project this[string projectName]
    {
      get
      {
        Project project = myProjects.FirstOrDefault(p => string.Equals(p.Name, projectName, StringComparison.OrdinalIgnoreCase));
        if (project == null)
          throw new TeamFoundationServerException("There is no team project " + projectName + ".");
        return project;
      }
    }

    public IEnumerator GetEnumerator()
    {
      return myProjects.GetEnumerator();
    }
  }
}
