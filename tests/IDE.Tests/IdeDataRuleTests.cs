using System;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.Application.DataContext;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;
using Xunit;

namespace IDE.Tests
{
  public class IdeDataRuleTests
  {
    // The test data beside the tests' assembly where it was built (the runner loads a shadow copy).
    private static FileSystemPath DataPath(string name)
    {
      string directory = Path.GetDirectoryName(new Uri(typeof(IdeDataRuleTests).Assembly.CodeBase).LocalPath);
      return new FileSystemPath(Path.Combine(directory, "Data", name));
    }

    /// <summary>
    /// In an opened solution, the IDE's per-solution data rules give a data context that holds a project file's document
    /// that project file as its project-model elements (what actions on the current document act on).
    /// </summary>
    [Fact]
    public void DocumentInContextGivesItsProjectFileAsProjectModelElements()
    {
      FileSystemPath location = DataPath("App/Program.cs");
      TestProduct.InProduct(container =>
      {
        var lifetime = Lifetimes.Define(EternalLifetime.Instance, "IdeDataRuleTests");
        try
        {
          var manager = FactoryComponentContainer.CreateInstance<SolutionManagerImpl>(lifetime.Lifetime, container);
          var locks = container.GetComponent<IShellLocks>();
          using (locks.UsingWriteLock())
          {
            SolutionElement solution = manager.OpenExistingSolution(DataPath("Two.sln"));
            var projectFile = solution.FindProjectItemsByLocation(location).OfType<IProjectFile>().Single();
            IDocument document = solution.GetComponent<DocumentManager>().GetOrCreateDocument(projectFile);

            var context = container.GetComponent<DataContexts>().CreateWithDataRules(lifetime.Lifetime,
              DataRules.AddRule("IdeDataRuleTests", JetBrains.DocumentModel.DataContext.DataConstants.DOCUMENT, document));
            Assert.Equal(new IProjectModelElement[] {projectFile},
              context.GetData(JetBrains.ProjectModel.DataContext.DataConstants.PROJECT_MODEL_ELEMENTS));
            manager.CloseSolution(solution);
          }
        }
        finally
        {
          lifetime.Terminate();
        }
      });
    }
  }
}
