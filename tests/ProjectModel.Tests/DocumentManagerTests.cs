/*
 * Opens Two.sln with a solution manager created in the test product's container and gets the
 * document manager's document for App/Program.cs. The document must start with the file's text and
 * take an in-memory edit that the file on disk does not receive. The manager's lifetime is ended
 * in the finally block, even when an assert throws.
 */
using System;
using System.IO;
using System.Linq;
using JetBrains.Application;
using JetBrains.Application.Components;
using JetBrains.DataFlow;
using JetBrains.DocumentManagers;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;
using JetBrains.ProjectModel.Impl;
using JetBrains.Util;
using Xunit;

namespace ProjectModel.Tests
{
  public class DocumentManagerTests
  {
    // The test data beside the tests' assembly where it was built (the runner loads a shadow copy).
    private static FileSystemPath DataPath(string name)
    {
      string directory = Path.GetDirectoryName(new Uri(typeof(DocumentManagerTests).Assembly.CodeBase).LocalPath);
      return new FileSystemPath(Path.Combine(directory, "Data", name));
    }

    [Fact]
    public void DocumentOfProjectFileHasFileTextAndTakesEdits()
    {
      FileSystemPath location = DataPath("App/Program.cs");
      string fileText = File.ReadAllText(location.FullPath);
      TestProduct.InProduct(container =>
      {
        var lifetime = Lifetimes.Define(EternalLifetime.Instance, "DocumentManagerTests");
        try
        {
          var manager = FactoryComponentContainer.CreateInstance<SolutionManagerImpl>(lifetime.Lifetime, container);
          var locks = container.GetComponent<IShellLocks>();
          // Opening the solution, editing the document and closing the solution all run under the
          // shell's write lock.
          using (locks.UsingWriteLock())
          {
            SolutionElement solution = manager.OpenExistingSolution(DataPath("Two.sln"));
            var projectFile = solution.FindProjectItemsByLocation(location).OfType<IProjectFile>().Single();
            var documentManager = solution.GetComponent<DocumentManager>();

            IDocument document = documentManager.GetOrCreateDocument(projectFile);
            Assert.Equal(fileText, document.GetText());
            // The moniker is the file's full path, and TryGetProjectFile maps the document back to
            // the same project file object.
            Assert.Equal(location.FullPath, document.Moniker);
            Assert.Same(projectFile, documentManager.TryGetProjectFile(document));

            document.InsertText(0, "// edited\n");
            // The file's one document keeps the edit; the file on disk is not touched.
            Assert.Same(document, documentManager.GetOrCreateDocument(projectFile));
            Assert.Equal("// edited\n" + fileText, document.GetText());
            // After the edit, the project file's in-memory stamp equals the document's stamp.
            Assert.Equal(document.LastModificationStamp, projectFile.LastInMemoryModificationStamp);
            Assert.Equal(fileText, File.ReadAllText(location.FullPath));
            manager.CloseSolution(solution);
          }
        }
        finally
        {
          lifetime.Terminate();
        }
        return 0;
      });
    }
  }
}
