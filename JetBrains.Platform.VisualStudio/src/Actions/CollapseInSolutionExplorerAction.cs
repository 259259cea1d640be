/*
 * Collapses Solution Explorer nodes for the selected project model elements. GetFolders lazily
 * turns the selection into collapse requests. A selected solution becomes one request per
 * top-level project, folders pass through, and other element kinds are dropped. Update enables the
 * action only when at least one request would result, and Execute sends the same sequence to the
 * solution's ISolutionExplorer component.
 */
using System.Collections.Generic;
using System.Linq;
using JetBrains.ActionManagement;
using JetBrains.Annotations;
using JetBrains.Application.DataContext;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using DataConstants = JetBrains.ProjectModel.DataContext.DataConstants;

namespace JetBrains.VsIntegration.Actions
{
  [ActionHandler]
  public class CollapseInSolutionExplorerAction : IActionHandler
  {
    [NotNull]
    private static IEnumerable<CollapseRequest> GetFolders([NotNull] IEnumerable<IProjectModelElement> elements)
    {
      foreach (var e in elements)
      {
        var solution = e as ISolution;
        if (solution != null)
        {
          foreach (var project in solution.GetTopLevelProjects())
          {
            yield return new CollapseRequest(project, true);
          }
          // Skips the folder check, so a selected solution yields only its project requests.
          continue;
        }

        var folder = e as IProjectFolder;
        if (folder != null)
        {
          yield return new CollapseRequest(folder, false);
        }
      }
    }

    #region IActionHandler Members

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var solution = context.GetData(DataConstants.SOLUTION);
      if (solution == null) return;
      
      var elements = context.GetData(DataConstants.PROJECT_MODEL_ELEMENTS);
      if (elements == null) return;
      var solutionExplorer = solution.GetComponent<ISolutionExplorer>();
      solutionExplorer.CollapseInSolutionExplorer(GetFolders(elements));
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var elements = context.GetData(DataConstants.PROJECT_MODEL_ELEMENTS);
      // Any() stops at the first request because GetFolders is an iterator, so a large selection
      // is not fully scanned.
      return elements != null && GetFolders(elements).Any();
    }

    #endregion
  }
}
