/*
 * Reveals the file being worked on in Solution Explorer. GetTextControl prefers the text control
 * in the data context and falls back to the current frame's editor. Execute maps that editor's
 * document to a project file, or, with no editor, uses the selected element if it is a project
 * file. A valid file is shown, and otherwise ShowInSolutionExplorer gets null. Without a solution,
 * Execute and Update defer to the next handler.
 */
using JetBrains.ActionManagement;
using JetBrains.Application.DataContext;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;
using DataConstants = JetBrains.ProjectModel.DataContext.DataConstants;
using JetBrains.TextControl;

namespace JetBrains.VsIntegration.Actions
{
  [ActionHandler]
  public class LocateInSolutionExplorerAction : IActionHandler
  {
    private static JetBrains.TextControl.ITextControl GetTextControl(IDataContext context)
    {
      return context.GetData(JetBrains.TextControl.DataContext.DataConstants.TEXT_CONTROL) ??
        JetBrains.Application.PlatformObsoleteStatics.Instance.Components.TextControlManager().CurrentFrameTextControl.Value;
    }

    public void Execute(IDataContext context, DelegateExecute nextExecute)
    {
      var solution = context.GetData(DataConstants.SOLUTION);
      if (solution == null)
      {
        nextExecute();
        return;
      }

      var textControl = GetTextControl(context);
      // When an editor exists, the selected element is never consulted, even if the document maps
      // to no project file.
      IProjectFile projectFile = textControl == null
        ? context.GetData(DataConstants.PROJECT_MODEL_ELEMENT) as IProjectFile
        : solution.GetComponent<JetBrains.DocumentManagers.DocumentManager>().TryGetProjectFile(textControl.Document);

      if (projectFile != null && projectFile.IsValid())
      {
        solution.GetComponent<ISolutionExplorer>().ShowInSolutionExplorer(projectFile, true);
        return;
      }

      solution.GetComponent<ISolutionExplorer>().ShowInSolutionExplorer(null, true);
    }

    public bool Update(IDataContext context, ActionPresentation presentation, DelegateUpdate nextUpdate)
    {
      var solution = context.GetData(DataConstants.SOLUTION);
      if (solution == null) return nextUpdate();

      return true;
    }
  }
}
