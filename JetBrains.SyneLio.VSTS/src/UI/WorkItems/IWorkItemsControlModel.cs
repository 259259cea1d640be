/*
 * Declares the data source for the work-items control: the selected stored query's GUID and its
 * history, the team projects for the given names, and the work items from running query text in a
 * project.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using JetBrains.Annotations;
using Microsoft.TeamFoundation.WorkItemTracking.Client;

namespace JetBrains.SyneLio.VSTS.UI.WorkItems
{
  public interface IWorkItemsControlModel
  {
    Guid SelectedQueryGUID { get; set; }
    [NotNull] IEnumerable<Guid> SelectedQueryHistory { get; }

    IEnumerable<Project> GetProjects(IEnumerable<string> targetProjectNames);
    IEnumerable QueryWorkItems([NotNull] string queryText, [NotNull] string projectName);
  }
}
