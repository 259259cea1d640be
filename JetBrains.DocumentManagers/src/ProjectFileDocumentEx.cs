using System;
using JetBrains.Annotations;
using JetBrains.DocumentModel;
using JetBrains.ProjectModel;

namespace JetBrains.DocumentManagers
{
  public static class ProjectFileDocumentEx
  {
    /// <summary>The document of the project file, from its solution's document manager.</summary>
    [NotNull]
    public static IDocument GetDocument([NotNull] this IProjectFile projectFile)
    {
      if (projectFile == null) throw new ArgumentNullException("projectFile");
      return DocumentManager.GetInstance(projectFile.GetSolution()).GetOrCreateDocument(projectFile);
    }
  }
}
