/*
 * Backs the work-items control on the TFS commit page. It records the selected query and the query
 * history in the persisted page settings. It also runs project lookups and work item queries
 * against the work item store of the workspace's server, fetched on first use.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using JetBrains.Annotations;
using JetBrains.SyneLio.VSTS.UI.WorkItems;
using Microsoft.TeamFoundation.VersionControl.Client;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace JetBrains.SyneLio.VSTS.UI
{
  public class TFSCommitPageModel : IWorkItemsControlModel
  {
    [NotNull] private readonly TFSCommitPageSettings myData;
    [NotNull] private readonly Workspace myWorkspace;
    [CanBeNull] private WorkItemStore myWorkItemStore;

    private const string PROJECT_PARAMETER_TOKEN = "project";

    public TFSCommitPageModel([NotNull] Workspace workspace, [NotNull] TFSCommitPageSettings data)
    {
      myWorkspace = workspace;
      myData = data;
    }

    public Guid SelectedQueryGUID
    {
      get { return myData.SelectedQueryGUID; }
      set
      {
        myData.SelectedQueryGUID = value;
        // History keeps each query once, in the order first chosen: selecting A, then B, then A
        // again leaves A selected and the history as [A, B].
        if (!myData.SelectedQueryHistory.Contains(value))
          myData.SelectedQueryHistory.Add(value);
      }
    }

    public IEnumerable<Guid> SelectedQueryHistory
    {
      get { return myData.SelectedQueryHistory.AsReadOnly(); }
    }

    public IEnumerable<Project> GetProjects(IEnumerable<string> targetProjectNames)
    {
      // Keeps only projects whose names exactly match one of the target names; ToArray runs the
      // filter once here rather than on each enumeration.
      return WorkItemStore.Projects.Cast<Project>()
        .Where(project => targetProjectNames.Contains(project.Name))
        .ToArray();
    }

    public IEnumerable QueryWorkItems(string queryText, string projectName)
    {
      // Supplies the project name under the key "project", so the query text can refer to it as
      // @project.
      var parameters = new Hashtable {{PROJECT_PARAMETER_TOKEN, projectName}};
      return WorkItemStore.Query(queryText, parameters);
    }

    [NotNull]
    private WorkItemStore WorkItemStore
    {
      // Fetched from the server on first access and reused by every later query.
      get { return myWorkItemStore ?? (myWorkItemStore = (WorkItemStore) myWorkspace.VersionControlServer.TeamFoundationServer.GetService(typeof (WorkItemStore))); }
    }
  }
}
