/*
 * Registers, for the solution's lifetime, a data rule that answers PROJECT_MODEL_ELEMENTS from a
 * context's DOCUMENT by looking up that document's project file through the document manager; with
 * no document in the context the rule returns null.
 */
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.DataContext;

namespace JetBrains.IDE
{
  [SolutionComponent]
  internal class IdePerSolutionDataRules
  {
    public IdePerSolutionDataRules(Lifetime lifetime, DocumentManager docman, DataContexts dc)
    {
      dc.RegisterDataRule(lifetime, "DocumentToProjectElementRule", ProjectModel.DataContext.DataConstants.PROJECT_MODEL_ELEMENTS, context =>
      {
        var document = context.GetData(DocumentModel.DataContext.DataConstants.DOCUMENT);
        if (document == null)
          return null;

        return (docman.TryGetProjectFile(document)).ToProjectModelElementsDataConstant();
      });
    }
  }
}
